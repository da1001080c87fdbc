/*
 * Moves a channel profile between the page and profile objects and an XML file, using
 * XmlSerializer and the ProfileConfiguration shape. Loading runs the same way for both page
 * variants: a file dialog, then TryReadConfig to deserialize and check list lengths, then optional
 * Douglas-Peucker thinning of custom shape-0 coordinates. After that, values are copied into the
 * shared ChannelProfile, the page is refreshed and it is placed in the main frame. Saving collects
 * the page's current entries into a ProfileConfiguration, asks for a target file and writes it
 * with TryWriteConfig. Problems reach the user as message boxes over a blurred main window.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Xml.Serialization;

namespace ChannelProfileConfig
{
	/// <summary>
	/// Holds only static methods and keeps no state between calls; each method reaches the main
	/// window through Application.Current.
	/// </summary>
	class ConfigurationToOrFromXml
	{
		/// <summary>
		/// Loads a file into the classic ChannelProfilePage. If the dialog is cancelled, the read
		/// fails or an elliptical segment is found, the page and profile are left unchanged. On
		/// success the offset boxes, offset labels and tables are rewritten, and the page becomes
		/// the main frame's content.
		/// </summary>
		public static void LoadConfig(ChannelProfilePage page, ChannelProfile profile)
		{
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
			
			ProfileConfiguration configurationFromXml = new ProfileConfiguration();

			OpenFileDialog openDlg = new OpenFileDialog();
			openDlg.Filter = "XML-File | *.xml";

			bool? result = openDlg.ShowDialog();
			if (result == true)
			{
				string filename = System.IO.Path.GetFileName(openDlg.FileName);

				// TryReadConfig has already shown a message when it fails, so returning is all
				// that is left to do here.
				if (!TryReadConfig(System.IO.Path.GetDirectoryName(openDlg.FileName) + "\\" + filename, out configurationFromXml)) { return; }

				double multiplier = 1.0;

				// Shape 0 is a free polygon given by x/y lists; missing lists become empty arrays,
				// and TryReadConfig has ensured x and y have equal lengths, so indexing y with x's
				// index stays in range.
				if (configurationFromXml.shapeNumber == 0)
				{
					(double[] x, double[] y) = (configurationFromXml.x ?? new double[0], configurationFromXml.y ?? new double[0]);
					if(multiplier != 1.0)
					{
						for(int i=0; i<x.Length; i++)
						{
							x[i] = multiplier * x[i];
							y[i] = multiplier * y[i];
						}
						configurationFromXml.xOffset = multiplier * configurationFromXml.xOffset;
						configurationFromXml.yOffset = multiplier * configurationFromXml.yOffset;
					}

					//Simplify geometry if above 128 points:
					if (x.Length > 128)
					{
						mw.Effect = new BlurEffect();
						MessageBoxWindow.Show("", $"The channel geometry is defined by more than 128 points and will be simplified to 128 points or less.");
						mw.Effect = null;
						mw.Activate();

						// The arrays are copied into a PointCollection because the DouglasPeucker
						// helpers work on Points.
						var points = new System.Windows.Media.PointCollection();
						for (int i = 0; i < x.Length; i++)
						{
							var point = new Point();
							point.X = x[i];
							point.Y = y[i];
							points.Add(point);
						}

						//Find the largest distance of a point from the line between the end points:
						double tolerance = -1.0;
						// Only interior points are measured; with more than 128 points there is
						// always at least one, so tolerance ends at zero or above.
						for (int i = 1; i < points.Count - 1; i++)
						{
							double distance = DouglasPeucker.pointToLineDistance(points[i], points[0], points[points.Count - 1]);
							if (distance > tolerance)
							{
								tolerance = distance;
							}
						}

						// Example: a largest deviation of 50 gives a first tolerance of 0.05, then
						// 0.1, 0.2 and so on, until the result has 128 points or fewer.
						double divider = 1000;   //The starting tolerance is the largest distance divided by this number
						int newGeometrySize = points.Count;
						double newTolerance = tolerance / divider;
						var simplePoints = points;

						//This loop increases the tolerance of the function until only 128 points or less are included:
						while (newGeometrySize > 128)
						{
							// Each pass simplifies the original full point list, not the previous
							// result, so only the tolerance changes between passes.
							simplePoints = DouglasPeucker.douglasPeucker(points, newTolerance);
							newGeometrySize = simplePoints.Count;
							newTolerance = newTolerance * 2.0;
						} //End while
						// x and y are replaced with the simplified points, so the profile and the
						// coordinates table below receive the thinned geometry.
						x = new double[simplePoints.Count];
						y = new double[simplePoints.Count];
						for (int i = 0; i < simplePoints.Count; i++)
						{
							x[i] = simplePoints[i].X;
							y[i] = simplePoints[i].Y;
						}
					} //End if get simple points...


					// The unit is set on the main window first, so the offset labels below append
					// the file's unit.
					mw.SelectedUnit = configurationFromXml.unit;
					page.textbox_xOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.xOffset);
					page.textbox_yOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.yOffset);

					page.textblock_xOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.xOffset) + " " + mw.SelectedUnit;
					page.textblock_distance.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.yOffset) + " " + mw.SelectedUnit;
					page.textbox_xOffset.FontWeight = FontWeights.Bold;
					page.textbox_yOffset.FontWeight = FontWeights.Bold;
					page.button_setXOffset.Visibility = Visibility.Hidden;
					page.button_setYOffset.Visibility = Visibility.Hidden;

					profile.xOffset = configurationFromXml.xOffset;
					profile.yOffset = configurationFromXml.yOffset;
					profile.shapeNumber = configurationFromXml.shapeNumber;
					profile.unit = configurationFromXml.unit;
					profile.xCoordinates = new double[x.Length];
					profile.yCoordinates = new double[x.Length];
					profile.xCoordinates = x;
					profile.yCoordinates = y;
					
					// The page is initialized from the profile before the coordinates table in
					// stackpanel_coordinates is filled with the possibly simplified points.
					page.InitializeChannelProfilePage(profile);
					page.CreateAndFillTables((x, y), page.stackpanel_coordinates);

				} else
				{
					// GetWLShapeParamCount gives -1 for shape numbers it does not list, which
					// makes the check below false for them. Example: shape 4 expects 2 values, so
					// a three-entry list of 100, 50, 120 is refused, while 100, 50, 100 is
					// accepted.
					int shapeParamCount = GetWLShapeParamCount(configurationFromXml.shapeNumber);
					// A shape of 3 or above with one more parameter than its shape needs, and with
					// first and last parameters that differ, is read as an elliptical segment and
					// rejected before the page or the profile is changed.
					if (configurationFromXml.shapeNumber >= 3 && shapeParamCount > 0 && configurationFromXml.shapeParams.Length == shapeParamCount + 1
						&& configurationFromXml.shapeParams[0] != configurationFromXml.shapeParams[configurationFromXml.shapeParams.Length - 1])
					{
						mw.Effect = new BlurEffect();
						MessageBoxWindow.Show("", "This profile contains an elliptical segment, which is not supported by this device. Only circular segments are supported.");
						mw.Effect = null;
						mw.Activate();
						
						// Returning here leaves the page, the profile and the main window's unit
						// as they were, since all of them are written only after this check.
						return;
					}

					if (multiplier != 1.0)
					{
						configurationFromXml.xOffset = multiplier * configurationFromXml.xOffset;
						configurationFromXml.yOffset = multiplier * configurationFromXml.yOffset;
						for (int i = 0; i < configurationFromXml.shapeParams.Length; i++)
						{
							configurationFromXml.shapeParams[i] = multiplier * configurationFromXml.shapeParams[i];
						}
					}
					
					mw.SelectedUnit = configurationFromXml.unit;
					page.textbox_xOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.xOffset);
					page.textbox_yOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.yOffset);

					page.textblock_xOffset.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.xOffset) + " " + mw.SelectedUnit;
					page.textblock_distance.Text = mw.formatLevelStringForChannelProfile(configurationFromXml.yOffset) + " " + mw.SelectedUnit;
					page.textbox_xOffset.FontWeight = FontWeights.Bold;
					page.textbox_yOffset.FontWeight = FontWeights.Bold;
					page.button_setXOffset.Visibility = Visibility.Hidden;
					page.button_setYOffset.Visibility = Visibility.Hidden;

					profile.shapeNumber = configurationFromXml.shapeNumber;
					profile.unit = configurationFromXml.unit;
					profile.xOffset = configurationFromXml.xOffset;
					profile.yOffset = configurationFromXml.yOffset;
					profile.parameters = new double[configurationFromXml.shapeParams.Length];
					profile.parameters = configurationFromXml.shapeParams;

					page.InitializeChannelProfilePage(profile, true);
				}

				(double[] level, double[] kFactor) = (configurationFromXml.level ?? new double[0], configurationFromXml.kFactor ?? new double[0]);
				if (multiplier != 1.0)
				{
					for (int i = 0; i < level.Length; i++)
					{
						level[i] = multiplier * level[i];
					}
				}
				// TryReadConfig ensured level and kFactor have equal lengths, so the two arrays
				// pair up index by index.
				profile.levels = new double[level.Length];
				profile.kFactors = new double[level.Length];
				profile.levels = level;
				profile.kFactors = kFactor;


				// Roughness is taken from the file only when it has at least one level; with no
				// levels the page's roughness is set to null.
				var roughness = level.Length > 0 ? configurationFromXml.manningRoughness : null;
				page.Roughness = roughness != null && multiplier != 1.0 ? roughness.Scaled(multiplier) : roughness;

				// filename holds just the name, without the directory.
				page.loadedConfigFileName = filename.ToString();
				page.CreateAndFillTables((level, kFactor), page.stackpanel_kFactor);

				// The first FixedTableFieldsNum children of the k-factor panel are not data rows,
				// so a count at or below it means no level/k-factor pair was loaded. The message
				// is then followed by a simulated click on the discharge parameters button.
				if (page.stackpanel_kFactor.Children.Count <= page.FixedTableFieldsNum)
				{
					mw.Effect = new BlurEffect();
					MessageBoxWindow.Show("", $"No discharge parameters defined. Please enter values manually by clicking the 'Add k-factor' button or estimate the values by clicking the 'Estimate k-factors' button."
						);
					page.button_dischargeParametres.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
					mw.Activate();
					mw.Effect = null;
				}


				// The page is placed in the main frame only after the tables are filled and any
				// prompt has been handled.
				mw.frame_main.Content = page;
				mw.Activate();
				mw.Effect = null;
			}
		}


		/// <summary>
		/// Maps a shape number to the count of parameters that shape uses; 0 and any unlisted
		/// number give -1. Within this class only LoadConfig calls it, to detect one surplus
		/// parameter.
		/// </summary>
		private static int GetWLShapeParamCount(int shapeNumber)
		{
			switch (shapeNumber)
			{
				case 1:
					return 2;
				case 2:
					return 3;
				case 3:
					return 1;
				case 4:
					return 2;
				case 5:
					return 3;
				case 6:
					return 4;
				case 7:
					return 5;
				case 8:
					return 4;
				case 9:
					return 5;
				default:  //case 0
					return -1;
			}
		}


		/// <summary>
		/// Builds a configuration from the profile's shape, unit and roughness plus the page's
		/// current text fields, then writes it to a file the user picks. The data is collected
		/// before the dialog opens, so cancelling simply discards it. IsFloat's result is not
		/// checked, so each field saves whatever number it leaves in its out value.
		/// </summary>
		public static void SaveConfig(ChannelProfilePage page, ChannelProfile profile)
		{
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

			ProfileConfiguration configurationFromPage = new ProfileConfiguration();
			configurationFromPage.shapeNumber = profile.shapeNumber;
			configurationFromPage.unit = profile.unit;
			configurationFromPage.manningRoughness = profile.roughness;
			
			double xOffset = 0.0;
			double yOffset = 0.0;
			RegexFloatMatch.IsFloat(page.textbox_xOffset.Text, out xOffset);
			RegexFloatMatch.IsFloat(page.textbox_yOffset.Text, out yOffset);
			configurationFromPage.xOffset = xOffset;
			configurationFromPage.yOffset = yOffset;


			//K-Factor table:
			int numLevelKFactor = page.stackpanel_kFactor.Children.Count - page.FixedTableFieldsNum;
			// The number of data rows is the panel's child count minus FixedTableFieldsNum, and
			// the loop reads children 1 to that count, skipping child 0. Each row is a StackPanel
			// whose first two children are the level and k-factor text boxes. Example: 6 children
			// with a FixedTableFieldsNum of 2 gives 4 rows, read from children 1 to 4.
			configurationFromPage.level = new double[numLevelKFactor];
			configurationFromPage.kFactor = new double[numLevelKFactor];
			double parsedLevel = 0.0;
			double parsedKFactor = 0.0;
			for (int i = 1; i < numLevelKFactor + 1; i++)
			{
				var sp = (StackPanel)page.stackpanel_kFactor.Children[i];
				TextBox levelBox = (TextBox)sp.Children[0];
				TextBox kFactorBox = (TextBox)sp.Children[1];

				RegexFloatMatch.IsFloat(levelBox.Text, out parsedLevel);
				RegexFloatMatch.IsFloat(kFactorBox.Text, out parsedKFactor);

				configurationFromPage.level[i-1] = parsedLevel;
				configurationFromPage.kFactor[i-1] = parsedKFactor;
			}


			//Coordinates table (if applicable):
			if (profile.shapeNumber == 0)
			{
				int coordinatesCount = page.stackpanel_coordinates.Children.Count - page.FixedTableFieldsNum;
				configurationFromPage.x = new double[coordinatesCount];
				configurationFromPage.y = new double[coordinatesCount];

				for (int i = 1; i < coordinatesCount + 1; i++)
				{
					var sp = (StackPanel)page.stackpanel_coordinates.Children[i];
					TextBox xBox = (TextBox)sp.Children[0];
					TextBox yBox = (TextBox)sp.Children[1];
					// parsedLevel and parsedKFactor are reused here to hold x and y.
					RegexFloatMatch.IsFloat(xBox.Text, out parsedLevel);
					RegexFloatMatch.IsFloat(yBox.Text, out parsedKFactor);

					configurationFromPage.x[i-1] = parsedLevel;
					configurationFromPage.y[i-1] = parsedKFactor;
				}
			}
			else
			{
				// For a fixed shape only the parameter array is stored, and x and y stay null; on
				// reload, MismatchedLists counts null lists as length 0.
				configurationFromPage.shapeParams = profile.parameters;
			}

			var saveDlg = new SaveFileDialog();
			saveDlg.Filter = "XML-File | *.xml";

			bool? result = saveDlg.ShowDialog();
			if (result == true)
			{
				string filename = System.IO.Path.GetFileName(saveDlg.FileName);
				// A write failure has already been reported by TryWriteConfig, so no success
				// message appears.
				if (!TryWriteConfig(System.IO.Path.GetDirectoryName(saveDlg.FileName) + "\\" + filename, configurationFromPage)) { return; }
				
				mw.Effect = new BlurEffect();
				MessageBoxWindow.Show("", $"Your configuration has been saved.");
				mw.Effect = null;
			}
		}



		/// <summary>
		/// Loads a file into the FX page through its view model rather than through page controls.
		/// Unlike LoadConfig, it defaults a missing unit to mm, copies sludge, roughness and the
		/// horizontal y offset, allows up to 2048 points and has no elliptical-segment check. It
		/// also writes into the profile before branching on the shape.
		/// </summary>
		public static void LoadConfigFX(FX_ChannelProfilePage page, ChannelProfile profile)
		{
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

			ProfileConfiguration readConfiguration = new ProfileConfiguration();

			OpenFileDialog openDlg = new OpenFileDialog();
			openDlg.Filter = "XML-File | *.xml";

			bool? result = openDlg.ShowDialog();
			if (result == true)
			{
				string filename = System.IO.Path.GetFileName(openDlg.FileName);

				if (!TryReadConfig(System.IO.Path.GetDirectoryName(openDlg.FileName) + "\\" + filename, out readConfiguration)) { return; }
				// A file without a unit loads as millimetres, and the default is written back so
				// that readConfiguration.unit and profile.unit agree.
				readConfiguration.unit = readConfiguration.unit ?? "mm";
				string unit = readConfiguration.unit;

				mw.SelectedUnit = unit;
				profile.shapeNumber = readConfiguration.shapeNumber;
				profile.unit = unit;
				profile.xOffset = readConfiguration.xOffset;
				profile.yOffset = readConfiguration.yOffset;
				// hasSludge is nullable, so a file without it reads as false; an absent
				// sludgeDepth deserializes as 0.
				profile.hasSludge = readConfiguration.hasSludge ?? false;
				profile.sludgeDepth = readConfiguration.sludgeDepth;
				profile.roughness = readConfiguration.manningRoughness;

				if (readConfiguration.shapeNumber == 0)
				{
					double[] x = readConfiguration.x ?? new double[0];
					double[] y = readConfiguration.y ?? new double[0];

					//Simplify geometry if above 2048 points:
					if (x.Length > 2048)
					{
						mw.Effect = new BlurEffect();
						MessageBoxWindow.Show("", $"The channel geometry is defined by more than 2048 points and will be simplified to 2048 points or less.");
						mw.Effect = null;
						mw.Activate();

						var points = new System.Windows.Media.PointCollection();
						for (int i = 0; i < x.Length; i++)
						{
							points.Add(new Point(x[i], y[i]));
						}

						//Find the largest distance of a point from the line between the end points:
						double tolerance = -1.0;
						for (int i = 1; i < points.Count - 1; i++)
						{
							double distance = DouglasPeucker.pointToLineDistance(points[i], points[0], points[points.Count - 1]);
							if (distance > tolerance)
							{
								tolerance = distance;
							}
						}

						double divider = 1000;   //The starting tolerance is the largest distance divided by this number
						int newGeometrySize = points.Count;
						double newTolerance = tolerance / divider;
						var simplePoints = points;

						//This loop increases the tolerance of the function until only 2048 points or less are included:
						while (newGeometrySize > 2048)
						{
							// Unlike LoadConfig, each pass thins the previous pass's result while
							// the tolerance doubles. Example: a largest deviation of 4 starts at
							// 0.004, then 0.008, 0.016 and so on.
							simplePoints = DouglasPeucker.douglasPeucker(simplePoints, newTolerance);
							newGeometrySize = simplePoints.Count;
							newTolerance = newTolerance * 2.0;
						} //End while
						x = new double[simplePoints.Count];
						y = new double[simplePoints.Count];
						for (int i = 0; i < simplePoints.Count; i++)
						{
							x[i] = simplePoints[i].X;
							y[i] = simplePoints[i].Y;
						}
					} //End if get simple points...
					profile.xCoordinates = x;
					profile.yCoordinates = y;
				}
				else
				{
					// The parameter array is used as read; TryReadConfig has already checked that
					// it is present for shapes other than 0.
					profile.parameters = readConfiguration.shapeParams;
				}
				
				profile.levels = readConfiguration.level ?? new double[0];
				profile.kFactors = readConfiguration.kFactor ?? new double[0];

				page.VM.InitializeChannelProfilePage(profile, false);


				// An absent horizontal y offset becomes "0". The text is applied by running
				// SetYOffsetHZCommand, and only after InitializeChannelProfilePage has run.
				page.VM.OffsetYHZText = readConfiguration.yOffsetHZ.GetValueOrDefault().ToString();
				page.VM.SetYOffsetHZCommand.Execute(null);

				// Emptiness is judged here by the view model's KFactors list rather than by
				// counting panel children. The default k-factor hint is made visible before the
				// discharge parameters command runs.
				if (page.VM.KFactors.Count == 0)
				{
					mw.Effect = new BlurEffect();
					MessageBoxWindow.Show("", $"No discharge parameters defined." +
						$" The default k-factor value is 1." +
						$" Please enter value(s) manually by clicking the 'Add k-factor' button or estimate the values by clicking the 'Estimate k-factors' button to override the default value.");
					page.VM.DefaultKfactorVisibility = Visibility.Visible;
					page.VM.DischargeParametersClickedCommand.Execute(null);
					mw.Activate();
					mw.Effect = null;
				}

				mw.frame_main.Content = page;
				mw.Activate();
				mw.Effect = null;
			}
		}

		/// <summary>
		/// Follows the same flow as SaveConfig, but reads from the FX view model, whose rows
		/// already hold numeric values. Returns true only when a file was written, and false when
		/// the dialog is cancelled or writing fails.
		/// </summary>
		public static bool SaveConfigFX(FX_ChannelProfilePage page, ChannelProfile profile)
		{
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;

			ProfileConfiguration configurationFromPage = new ProfileConfiguration();
			configurationFromPage.shapeNumber = profile.shapeNumber;
			configurationFromPage.unit = page.VM.Unit;

			double xOffset = 0.0;
			double yOffset = 0.0;
			RegexFloatMatch.IsFloat(page.VM.OffsetXText, out xOffset);
			RegexFloatMatch.IsFloat(page.VM.OffsetYCZText, out yOffset);
			configurationFromPage.xOffset = xOffset;
			configurationFromPage.yOffset = yOffset;
			configurationFromPage.hasSludge = page.VM.IsChecked;
			RegexFloatMatch.IsFloat(page.VM.SludgeDepthText, out double sludgeDepth);
			configurationFromPage.sludgeDepth = sludgeDepth;
			configurationFromPage.manningRoughness = profile.roughness;
			RegexFloatMatch.IsFloat(page.VM.OffsetYHZText, out double yoHZ);
			// yOffsetHZ is always written, so files saved here carry a value even when it is 0.
			configurationFromPage.yOffsetHZ = yoHZ;


			//K-Factor table:
			var kc = page.VM.KFactors.Count;
			configurationFromPage.level = new double[kc];
			configurationFromPage.kFactor = new double[kc];
			for (int i = 0; i < kc; i++)
			{
				var vm = page.VM.KFactors[i];
				configurationFromPage.level[i] = vm.LevelNumeric;
				configurationFromPage.kFactor[i] = vm.KFactorNumeric;
			}


			//Coordinates table (if applicable):
			if (profile.shapeNumber == 0)
			{
				var cc = page.VM.Coordinates.Count;

				configurationFromPage.x = new double[cc];
				configurationFromPage.y = new double[cc];
				for (int i = 0; i < cc; i++)
				{
					var vm = page.VM.Coordinates[i];
					configurationFromPage.x[i] = vm.XNumeric;
					configurationFromPage.y[i] = vm.YNumeric;
				}
			}
			else
			{
				configurationFromPage.shapeParams = profile.parameters;
			}

			var saveDlg = new SaveFileDialog();
			saveDlg.Filter = "XML-File | *.xml";

			bool? result = saveDlg.ShowDialog();
			if (result == true)
			{
				string filename = System.IO.Path.GetFileName(saveDlg.FileName);

				if (!TryWriteConfig(System.IO.Path.GetDirectoryName(saveDlg.FileName) + "\\" + filename, configurationFromPage)) { return false; }

				mw.Effect = new BlurEffect();
				MessageBoxWindow.Show("", $"Your configuration has been saved.");
				mw.Effect = null;

				return true;
			}

			return false;
		}



		// ---------- Shared helper functions ----------

		// Reads and validates a channel profile configuration XML. Returns false if the chosen
		// file is empty, malformed, inconsistent or unreadable; in every such case the user is
		// informed instead of the failure surfacing as an unhandled exception.
		private static bool TryReadConfig(string path, out ProfileConfiguration config)
		{
			try
			{
				using (var reader = new StreamReader(path))
				{
					var serializer = new XmlSerializer(typeof(ProfileConfiguration));
					// XmlSerializer wraps XML parse errors in an InvalidOperationException, which
					// is why the catch below prefers the inner exception's message.
					config = (ProfileConfiguration)serializer.Deserialize(reader);
				}

				// Lists with differing lengths, or a shape without its parameter list, count as a
				// failed load, so the callers can index x with y, level with kFactor, and the
				// shape's parameters.
				string mismatch = config != null ? MismatchedLists(config) : null;
				if (config != null && mismatch == null)
				{
					return true;
				}

				ShowFileError("The file could not be loaded as a channel profile configuration." +
							  (mismatch != null ? "\n\n" + mismatch : ""));
			}
			catch (Exception ex)
			{
				// Errors without an inner exception, such as a file that cannot be opened, show
				// their own message.
				ShowFileError("The file could not be loaded as a channel profile configuration.\n\n" +
							  (ex.InnerException ?? ex).Message);
			}

			// config is null on every failure path, so callers receive null together with false.
			config = null;
			return false;
		}

		/// <summary>
		/// Returns a message for the first problem found, or null when there is none. Missing
		/// arrays count as length 0, so a file with neither x nor y passes. Example: x with 5
		/// entries and y with 4 returns the coordinate message before level and kFactor are
		/// checked.
		/// </summary>
		private static string MismatchedLists(ProfileConfiguration config)
		{
			if ((config.x?.Length ?? 0) != (config.y?.Length ?? 0))
			{
				return "The x and y coordinate lists have different lengths.";
			}
			if ((config.level?.Length ?? 0) != (config.kFactor?.Length ?? 0))
			{
				return "The level and k-factor lists have different lengths.";
			}
			if (config.shapeNumber != 0 && config.shapeParams == null)
			{
				return "The shape parameter list is missing.";
			}
			return null;
		}

		/// <summary>
		/// Any exception from opening, serializing or writing is reported to the user and turned
		/// into false.
		/// </summary>
		private static bool TryWriteConfig(string path, ProfileConfiguration config)
		{
			try
			{
				using (var writer = new StreamWriter(path))
				{
					var serializer = new XmlSerializer(typeof(ProfileConfiguration));
					serializer.Serialize(writer, config);
				}
				return true;
			}
			catch (Exception ex)
			{
				ShowFileError("The configuration could not be saved.\n\n" +
							  (ex.InnerException ?? ex).Message);
				return false;
			}
		}

		/// <summary>
		/// Blurs the main window only while the message is shown, then reactivates it.
		/// </summary>
		private static void ShowFileError(string message)
		{
			MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
			mainWindow.Effect = new BlurEffect();
			MessageBoxWindow.Show("", message);
			mainWindow.Effect = null;
			mainWindow.Activate();
		}
	}


	/// <summary>
	/// XmlSerializer reads and writes these public fields, each as an element named like the field.
	/// Nullable hasSludge and yOffsetHZ let an absent element be told apart from false or 0. The
	/// loaders use x and y only for shape 0 and shapeParams only for other shapes.
	/// </summary>
	public class ProfileConfiguration
	{
		public int shapeNumber;
		public string unit;
		public double xOffset;
		public double yOffset;
		public double[] x;
		public double[] y;
		public double[] level;
		public double[] kFactor;
		public double[] shapeParams;

		public bool? hasSludge;
		public double sludgeDepth;
		public double? yOffsetHZ;
		public ManningRoughness manningRoughness;
	}
}
