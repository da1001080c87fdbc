/*
 * Reads a user-chosen CSV file into x and y arrays and opens a preview window for them. One
 * ReadCsv overload serves ChannelProfilePage and one serves FX_ChannelProfilePage. Each overload
 * shows an open dialog and reads all lines, returning null when the dialog is cancelled or the
 * read fails. ParseAndSimplifyCsv picks the delimiter from the first line and keeps only rows that
 * parse as coordinates. Above the point limit it runs Douglas–Peucker with a doubling tolerance
 * until the count fits, 128 points for the first overload and 2048 for the FX one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace ChannelProfileConfig
{
    /// <summary>
    /// Summary of CSV Import Export
    /// </summary>
    internal class WL_ProfileCsvImportExport
    {
        // Creating a MainWindow object to have the MainWindow accessible.
        MainWindow mw = (MainWindow)Application.Current.MainWindow;

        int MaxPoints = 128;
        int MaxPointsFX = 2048;

        //CSV to table import - WIDE L
        public CsvImportPreviewWindow ReadCsv(int tableIndex, String unit, String fw, ChannelProfilePage profilePage)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

            if (openFileDialog.ShowDialog() == true)
            {
                String name = System.IO.Path.GetFileName(openFileDialog.FileName);
                // The path is rebuilt from the directory and the file name. The bare name is
                // reused in the error message.
                String directory = System.IO.Path.GetDirectoryName(openFileDialog.FileName) + "\\" + name;

                String[] allLines;
                // Any exception from the read is reported as the file being in use. The main
                // window is blurred only while the message is shown.
                try
                {
                    allLines = System.IO.File.ReadAllLines(directory);
                }
                catch
                {        
                    mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                    MessageBoxWindow.Show("", "The file " + name + " is in use! \n\nPlease close the file and try again.");
                    mw.Effect = null;
                    return null;
                }

                double[] firsts, seconds;
                ParseAndSimplifyCsv(allLines, MaxPoints, out firsts, out seconds);
                return new CsvImportPreviewWindow(firsts, seconds, unit, profilePage);
            }
            return null;
        }

        //TCO csv import
        public FX_ProfileCsvImportPreviewWindow ReadCsv(int tableIndex, String unit, String fw, FX_ChannelProfilePage profilePage)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

            if (openFileDialog.ShowDialog() == true)
            {
                String name = System.IO.Path.GetFileName(openFileDialog.FileName);
                String directory = System.IO.Path.GetDirectoryName(openFileDialog.FileName) + "\\" + name;

                String[] allLines;
                try
                {
                    allLines = System.IO.File.ReadAllLines(directory);
                }
                catch
                {
                    mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                    MessageBoxWindow.Show("", "The file " + name + " is in use! \n\nPlease close the file and try again.");
                    mw.Effect = null;
                    return null;
                }

                double[] firsts, seconds;
                ParseAndSimplifyCsv(allLines, MaxPointsFX, out firsts, out seconds);
                return new FX_ProfileCsvImportPreviewWindow(firsts, seconds, unit, profilePage);
            }
            return null;
        }

        private void ParseAndSimplifyCsv(string[] lines, int maxPoints, out double[] first, out double[] second)
        {
            // An empty file falls back to the comma delimiter and yields empty arrays.
            string delimiter = GetDelimiter(lines.Length > 0 ? lines[0] : "");

            int count = lines.Length;
            // Sized to the line count as an upper bound. realCount fills the arrays from the
            // start, so skipped rows leave no gaps.
            double[] allFirst = new double[count];
            double[] allSecond = new double[count];
            int realCount = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                if (IsCoordinateRow(lines[i], delimiter, out double a, out double b))
                {
                    allFirst[realCount] = a;
                    allSecond[realCount] = b;
                    realCount++;
                }
            }
            
            if (realCount > maxPoints)
            {
                PointCollection points = new PointCollection(realCount);
                for (int i = 0; i < realCount; i++)
                {
                    points.Add(new Point(allFirst[i], allSecond[i]));
                }

                mw.Effect = new System.Windows.Media.Effects.BlurEffect();
                MessageBoxWindow.Show("", "The channel geometry is defined by more than " + maxPoints + " points and will be simplified to " + maxPoints + " points or less.");
                mw.Effect = null;
                mw.Activate();

                // The start tolerance is the largest distance of any inner point from the chord
                // between the first and last points, divided by 1000. A maximum of 50 gives 0.05,
                // then 0.1, 0.2 and so on.
                double maxDistance = -1;
                for (int i = 1; i < points.Count - 1; i++)
                {
                    double distance = DouglasPeucker.pointToLineDistance(points[i], points[0], points[points.Count - 1]);
                    if(distance > maxDistance)
                    {
                        maxDistance = distance;
                    }
                }

                double initialT = 1000;
                double t = maxDistance / initialT;
                PointCollection simplified = points;
                int count2 = points.Count;

                while (count2 > maxPoints)
                {
                    // Each pass simplifies the full original set, not the last result; only the
                    // tolerance changes between passes.
                    simplified = DouglasPeucker.douglasPeucker(points, t);
                    count2 = simplified.Count;
                    t = t * 2;
                }

                // The output arrays are sized to the final simplified count, which is at most
                // maxPoints.
                first = new double[simplified.Count];
                second = new double[simplified.Count];
                for (int i = 0; i < simplified.Count; i++)
                {
                    first[i] = simplified[i].X;
                    second[i] = simplified[i].Y;
                }
            }
            else
            {
                first = new double[realCount];
                second = new double[realCount];
                // Only the first realCount entries are copied, dropping the unused tail.
                Array.Copy(allFirst, first, realCount);
                Array.Copy(allSecond, second, realCount);
            }
        }

        private static bool IsCoordinateRow(string line, string delimiter, out double first, out double second)
        {
            first = second = 0;
            // StringSplitOptions.None keeps empty fields, so "1.5;2.0;" yields three parts and the
            // last one is blank.
            string[] parts = line.Split(new[] { delimiter }, StringSplitOptions.None);

            // A row is rejected when it has fewer than two fields or when IsFloat fails on either
            // of the first two trimmed fields.
            if (parts.Length < 2 || !RegexFloatMatch.IsFloat(parts[0].Trim(), out first) || !RegexFloatMatch.IsFloat(parts[1].Trim(), out second))
                return false;

            // extra columns (ID, TCO, etc.)
            for (int i = 2; i < parts.Length; i++)
            {
                double ignore;
                // Extra fields may be blank, but any non-blank one must pass IsFloat, or the whole
                // row is rejected.
                if (!string.IsNullOrWhiteSpace(parts[i]) && !RegexFloatMatch.IsFloat(parts[i].Trim(), out ignore))
                    return false;
            }

            return true;
        }

        //the delimiter of the .csv file
        private string GetDelimiter(string firstLine)
        {
            // The first of ';', tab, '|' and '#' found in the line wins, in that order, and comma
            // is the fallback. So "1,5;2,5" splits on ';'.
            List<string> otherDelimiters = new List<string>();
            otherDelimiters.Add(";");
            otherDelimiters.Add("\t");
            otherDelimiters.Add("|");
            otherDelimiters.Add("#");
            List<string> firstDelimiters = new List<string> { "," };

            foreach (var delimiter in otherDelimiters)
            {
                if (firstLine.Contains(delimiter))
                    return delimiter;
            }

            return firstDelimiters[0];
        }

        //the delimiter of the .csv file
        private string GetDelimiter(StreamReader reader)
        {
            List<string> otherDelimiters = new List<string>();
            otherDelimiters.Add(";");
            otherDelimiters.Add("\t");
            otherDelimiters.Add("|");
            otherDelimiters.Add("#");
            List<string> firstDelimiters = new List<string> { "," };

            // After reading the first line, the base stream is rewound and the buffer discarded,
            // so the caller reads from the start again.
            string firstLine = reader.ReadLine();

            reader.BaseStream.Position = 0;
            reader.DiscardBufferedData();

            foreach (var delimiter in otherDelimiters)
            {
                if (firstLine.Contains(delimiter))
                    return delimiter;
            }

            return firstDelimiters[0];
        }
    }
}
