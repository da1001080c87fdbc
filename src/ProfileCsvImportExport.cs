using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MathNet.Numerics.LinearAlgebra;

namespace ChannelProfileConfig
{
	class ProfileCsvImportExport
	{
		#region Member Declarations
		MainWindow mw = (MainWindow)Application.Current.MainWindow;

		/// <summary>
		/// Profiles with more points than this are simplified before the preview.
		/// </summary>
		int MaxPoints = 128;
		#endregion

		public CsvImportPreviewWindow ReadCsv(string unit, ChannelProfilePage profilePage)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

			// returns true when user selects a file and clicks open
			if (openFileDialog.ShowDialog() == true)
			{
				//get file name
				string fileName = System.IO.Path.GetFileName(openFileDialog.FileName);

				//get file path
				string filePath = System.IO.Path.GetDirectoryName(openFileDialog.FileName) + @"\" + fileName;

				//number of rows
				int rows = 0;

				//storing the split strings in an array
				string[] splitarray = new String [2];

				//storing each line in csv file to array
				string[] csvStrings = { };

				// try to read csv file in path
				try
				{
					csvStrings = File.ReadAllLines(filePath);
				}
				catch
				{
                    // Blurring the main window marks it as behind the modal message and is removed
                    // once the message closes.
                    mw.Effect = new BlurEffect();
                    MessageBoxWindow.Show("", "The file " + fileName + " is in use! \n\nPlease close the file and try again.");
                    mw.Effect = null;
                    return null;
                }

				// empty all rows in the table, once the file has been read
				profilePage.EmptyTable(profilePage.stackpanel_coordinates);

			    // The delimiter is chosen from the first line only; if it contains none of ";",
			    // tab, "|" or "#", or the file is empty, comma is assumed.
			    string delimiter = GetDelimiter(csvStrings.Length > 0 ? csvStrings[0] : "");

				// init arrays for x and y values
				double[] xValueArray = new double[csvStrings.Length];
				double[] yValueArray = new double[csvStrings.Length];

				// start assigning lines in csv file to arrays 
				for (int i = 0; i < csvStrings.Length; ++i)
				{
					//split each line separated by the delimiter 
					splitarray = csvStrings[i].Split(new String[] { delimiter }, StringSplitOptions.None);

					//check if input line is double 
					double x, y;
					// Lines that do not yield two numbers, such as a header row, are skipped, so
					// rows can end up smaller than the number of lines and the arrays keep unused
					// trailing slots.
					if (splitarray.Length > 1 && RegexFloatMatch.IsFloat(splitarray[0], out x) && RegexFloatMatch.IsFloat(splitarray[1], out y))
					{
						xValueArray[rows] = x;
						yValueArray[rows] = y;
						rows++;
					}
				}

				PointCollection points = new PointCollection();
				for (int i = 0; i < rows; ++i)
				{
					Point p = new Point();
					p.X = xValueArray[i];
					p.Y = yValueArray[i];
					points.Add(p);
				}

				if (points.Count > MaxPoints)
				{
					mw.Effect = new BlurEffect();

                    MessageBoxWindow.Show("", "The channel geometry is defined by more than 128 points and will be simplified to 128 points or less.");

					mw.Effect = null;

					mw.Activate();

					//Get maximum distance and normalize it by diving 1000.f
					double maximumDistance = -1.0;
					// Largest distance of any inner point from the straight line between the first
					// and last point; it sets the scale of the simplification tolerance.
					for (int i = 1; i < points.Count - 1; ++i)
					{
						double distance = DouglasPeucker.pointToLineDistance(points[i], points[0], points[points.Count - 1]);
						if (distance > maximumDistance)
						{
							maximumDistance = distance;
						}
					}

					//normalize
					double NORMALIZE_VALUE = 1000.0f;
					int size = points.Count;

					double tolerance = maximumDistance / NORMALIZE_VALUE;
					while (size > MaxPoints)
					{
						// The tolerance starts at a thousandth of that largest distance, e.g. 0.05
						// for a largest distance of 50, and doubles each pass; each pass simplifies
						// the already reduced points again.
						points = DouglasPeucker.douglasPeucker(points, tolerance);
						size = points.Count;
						tolerance = tolerance * 2.0;
					}
					//end Douglas-Peucker Algo
					double[] xValueArray2 = new double[points.Count];
					double[] yValueArray2 = new double[points.Count];

					for (int i = 0; i < points.Count; ++i)
					{
						xValueArray2[i] = points[i].X;
						yValueArray2[i] = points[i].Y;
					}

					return new CsvImportPreviewWindow(xValueArray2, yValueArray2, unit, profilePage);
				}
				else
				{
					// create new arrays to get rid of empty spaces in xValueArray, yValueArray
					double[] xValueArray1 = new double[rows];
					double[] yValueArray1 = new double[rows];
					for (int i = 0; i < rows; ++i)
					{
						xValueArray1[i] = xValueArray[i];
						yValueArray1[i] = yValueArray[i];
					}
					// return window with converted values 
					return new CsvImportPreviewWindow(xValueArray1, yValueArray1, unit, profilePage);
				}
			}
			else
				return null;
		}

		private string GetDelimiter(string firstLine)
        {
			// Checked in this order, so a first line holding both ";" and "|" is split on ";".
			List<string> invalidDelimiters = new List<string> { ";", "\t", "|", "#" };
			List<string> defaultDelimiters = new List<string> { "," };
			foreach(string d in invalidDelimiters)
            {
				if(firstLine.Contains(d))
                {
					return d;
                }
            }
            return defaultDelimiters[0];
        }
	}
}
