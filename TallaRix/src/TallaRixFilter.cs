/*
 * Loads whitespace-separated numeric text files with a header row as point clouds of small
 * pyramids. Feel scores a file by its first two lines, and Load shows a settings dialog pre-filled
 * from storage entries keyed by the file path, reads the rows, filters them and plots each kept
 * row. On a first load it attaches a reload button and a hit-test handler to the model. Both
 * handlers reopen the file through the path stored in the model's "filepath" property.
 */
using System;
using Contracts;
using System.Windows;
using System.Windows.Media.Media3D;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using CubeFilter;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Math = System.Math;
using HelixToolkit;
using MenuItem = System.Windows.Controls.MenuItem;
using CheckBox = System.Windows.Controls.CheckBox;
using System.Globalization;
using MessageBox = System.Windows.Forms.MessageBox;

namespace TallaRix
{	
    /// <summary>
    /// Exported through MEF as an IFilter, so the host discovers it without a direct reference.
    /// </summary>
    [Export(typeof(IFilter))]
    class TallaRixFilter :IFilter
    {
        /// <summary>
        /// Set only by Load, not by Start, so reload_Click relies on at least one earlier Load
        /// having run.
        /// </summary>
        private IStorage _storage;

        public void Start(IStorage s)
        {
        }

        public double Feel(FileProbe p)
        {
            string s = p.FirstLines;
            string[] lines = s.Split(new char[] { '\n' });
            // A file with no second line cannot show the header-then-data pattern, so it scores
            // zero.
            if (lines.Length < 2) return 0;

            var c1 = Regex.IsMatch(lines[0], @"\w+\s+\w+\s+\w+"); // заголовки профилей сплошными буквами
            var c2 = Regex.IsMatch(lines[1], @"\d\s+\d");         // точки данных числами, разделенными пробелом

            var res = c1 && c2 ? 0.9 : 0;

            // Load opens a modal dialog, so a match is downgraded to zero when the probe forbids a
            // GUI.
            if (res > 0 && !p.GuiAllowed)
                res=0;

            return res;
        }

        public bool Load(FileProbe p, IStorage s)
        {
            _storage = s;
            // окно показа выбора параметров
            var settingsForm = new LoadSettingsForm();
            var reader = p.f;
            
            // проталкиваем в окно заголовки пользовательских координат
            string firstLine = reader.ReadLine();
            // TrimStart keeps leading spaces from producing an empty first name. Trailing
            // whitespace still yields an empty last entry from Regex.Split.
            string[] axisNames = new Regex(@"\s+").Split(firstLine.TrimStart()); // ось ;вязкость; скель;...через пробелы
            settingsForm.set_axises(axisNames);

            // проталкиваем коэфициенты фильтрации
            object storedMaximums = _storage.GetRawData(p.Path + "maximums");
            if (storedMaximums != null)
                settingsForm.set_maximums((double[])storedMaximums);

            // проталкиваем индексы выбранных осей
            object storedAxisSelection = _storage.GetRawData(p.Path + "axissel");
            if (storedAxisSelection != null)
                settingsForm.set_axises_sel((int[])storedAxisSelection);
            
            // берем оттуда кол-во строк
            object lineCount = _storage.GetRawData(p.Path + "~>linecount");
            // The count comes from a separate reader over the whole file, header included, and is
            // cached under "~>linecount" for later loads of the same path.
            if (lineCount == null)
            {
                var counter = System.IO.File.OpenText(p.Path);
                _storage.SetState("Fetching number of lines");
                var count = 0; 
                while (!counter.EndOfStream)
                {
                    counter.ReadLine(); count++;
                }
                counter.Close();
                lineCount = count;
            }
            else
            {
                _storage.SetState(String.Format("SUCCESS prefetching lines: {0}",(int)lineCount));
            }

            // берем предельные значения дл язагрузки
            int[] storedLineLimits = (int[])_storage.GetRawData(p.Path + "~>linelimits2");
            if (storedLineLimits == null)
                storedLineLimits = new int[] { 2,(int)lineCount,1};

            settingsForm.set_lines((int)lineCount ,storedLineLimits);

            // показываем окно
            var dialogResult = settingsForm.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK)
            {
                return false;
            }

            var oldModel = _storage.GetModelByName(p.NameExt);

            // Reloading reuses the existing model: it is cleared and refilled, and because oldModel is
            // not null the button and handlers below are not attached a second time.
            if (oldModel != null)
            {
                oldModel.Reset(true,false);
                
            }

            IModel3DWithMetaData model;
            if (oldModel != null)
                model = oldModel;
            else
                model = _storage.AddModel(p.NameExt, null, true, null, AddModeIfExists.Replace);
            
            if (model == null)
                return false;

            model.SetProperty("filepath", p.Path);

            int[] axises = settingsForm.get_axises_sel();
            int[] lineLimits = settingsForm.get_lines();
            double[] maximums = settingsForm.get_maximums();

            // Settings are saved before the rows are read, so the next dialog for this path opens
            // with them even if reading fails part way.
            _storage.AddRawData(p.Path + "maximums", maximums);

            _storage.AddRawData(p.Path + "~>linelimits2", lineLimits);
            _storage.AddRawData(p.Path + "~>linecount", (int)lineCount);
            _storage.AddRawData(p.Path + "axissel", axises);
            
            int line = 1;
            int idx = 0;
            while (!reader.EndOfStream)
            {
                line++;
                idx++;

                if (line % 10000 == 0) _storage.SetState(String.Format("Reading line {0}",line));
                model.HitValue = line;
                // Captured before ReadLine, so HitValue2 is the stream position at the start of
                // the row about to be read. HitTested seeks back to it.
                model.HitValue2 = reader.GetPosition();
                var row = reader.ReadLine();

                if (line >= lineLimits[0])
                {
                    if (line > lineLimits[1])
                        break;

                    // lineLimits[2] is a stride: only every n-th row read is plotted, so 1 keeps
                    // every row and 10 keeps one in ten. idx counts rows from the first one read,
                    // not from lineLimits[0]; a stride of zero would throw here.
                    if (idx % lineLimits[2] == 0)
                    {
                        var fields = new Regex(@"\s+").Split(row.TrimStart());
                        // Short rows are skipped but still count toward line and idx, so they
                        // shift which rows the stride selects.
                        if (fields.Length < 3) continue;
                        double Visc = double.Parse(fields[axises[0]], CultureInfo.InvariantCulture);
                        double Chest = double.Parse(fields[axises[1]], CultureInfo.InvariantCulture);
                        double Weight = double.Parse(fields[axises[2]], CultureInfo.InvariantCulture);
                        // Filtering is by absolute value, so a maximum of 100 drops both 150 and
                        // -150.
                        if (Math.Abs(Visc) > maximums[0])
                            continue;
                        if (Math.Abs(Chest) > maximums[1])
                            continue;
                        if (Math.Abs(Weight) > maximums[2])
                            continue;

                        double size = 0.05;

                        // A negative fourth axis index means no colour column. Otherwise
                        // ColorValue must be set before AddPyramid so the pyramid picks it up, and
                        // it keeps its last value between rows.
                        if(axises[3]>=0)
                            model.ColorValue = double.Parse(fields[axises[3]], CultureInfo.InvariantCulture);

                        model.AddPyramid(new Point3D(Visc, Chest, Weight), size, size);
                    }
                }
            }
            reader.Close();

            if (oldModel == null)
            {
                var reloadButton = new Button();
                reloadButton.Content = "Перезагрузить с новыми параметрами";
                // The model rides in Tag so reload_Click can find it without any other state.
                reloadButton.Tag = model;
                reloadButton.Click += reload_Click;
                model.AddUIElement(reloadButton, "",true);

                model.HitTested += HitTested;
                model.PropertyChanged += PropertyChanged;
            }

            _storage.SetState("Finalizing");
            model.Refresh();
            _storage.SetState(String.Format("Data loaded, {0} points.",line));
            _storage.MakeSelectedModel(model.Name);
            return true;
        }

        /// <summary>
        /// Calls Load again with a fresh probe. The dialog reappears with the stored settings, and
        /// the model with the same name is found and refilled in place.
        /// </summary>
        void reload_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as IModel3DWithMetaData;
            var path = (string)model.GetProperty("filepath");
            var fp = new FileProbe(path);
            Load(fp, _storage);
            fp.CloseHandles();
        }

        /// <summary>
        /// Opens its own probe, seeks to the position in HitValue2, reads one line and shows it
        /// with HitValue as the line number in the storage status text. The handle is closed before
        /// the status is set.
        /// </summary>
        void HitTested(object sender, PropertyChangedEventArgs e)
        {
            var m = sender as IModel3DWithMetaData;
            var path = (string)m.GetProperty("filepath");
            var lineNumber = m.HitValue;
            var fpos = m.HitValue2;
            var probe = new FileProbe(path);
            probe.f.SetPosition(fpos);
            var line = probe.f.ReadLine();

            probe.CloseHandles();

            m.GetStorage().SetState(String.Format("Файл {0} строка {1} : {2}", probe.NameExt, lineNumber, line));
        }

        private void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
        }

    }
}
