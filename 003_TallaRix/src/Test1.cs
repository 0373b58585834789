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
    [Export(typeof(IFilter))]
    class Test1 :IFilter
    {
        private IStorage _storage;
        private FileProbe last_file = null;

        public void Start(IStorage s)
        {
        }

        public double Feel(FileProbe p)
        {
            string s = p.FirstLines;
            string[] lines = s.Split(new char[] { '\n' });
            if (lines.Length < 2) return 0;

            var c1 = Regex.IsMatch(lines[0], @"\w+\s+\w+\s+\w+"); // заголовки профилей сплошными буквами
            var c2 = Regex.IsMatch(lines[1], @"\d\s+\d");         // точки данных числами, разделенными пробелом

            var res = c1 && c2 ? 0.9 : 0;

            // A positive score needs the settings dialog, so the file is declined when no GUI is
            // allowed.
            if (res > 0 && !p.GuiAllowed)
                res=0;

            return res;
        }

        public bool Load(FileProbe p, IStorage s)
        {
            _storage = s;
            // окно показа выбора параметров
            var r	   = new Weltero3Form();
            var reader = p.f;
            
            // проталкиваем в окно заголовки пользовательских координат
            string firstLine = reader.ReadLine();
            string[] oss = new Regex(@"\s+").Split(firstLine.TrimStart()); // ось ;вязкость; скель;...через пробелы
            r.set_axises(oss);

            // проталкиваем коэфициенты фильтрации
            object o = _storage.GetRawData(p.Path + "maximums");
            if (o != null)
                r.set_maximums((double[])o);

            // проталкиваем индексы выбранных осей
            object oaxsel = _storage.GetRawData(p.Path + "axissel");
            if (oaxsel != null)
                r.set_axises_sel((int[])oaxsel);
            
            // берем оттуда кол-во строк
            object oo = _storage.GetRawData(p.Path + "~>linecount");
            // Counting lines means a full pass over the file, so the result is cached in storage
            // under this path key and the pass runs only on the first load.
            if (oo == null)
            {
                var counter = System.IO.File.OpenText(p.Path);
                _storage.SetState("Fetching number of lines");
                var a = 0; 
                while (!counter.EndOfStream)
                {
                    counter.ReadLine(); a++;
                }
                counter.Close();
                oo = a;
            }
            else
            {
                _storage.SetState(String.Format("SUCCESS prefetching lines: {0}",(int)oo));
            }

            // берем предельные значения дл язагрузки
            int[] tt2 = (int[])_storage.GetRawData(p.Path + "~>linelimits2");
            // The fields are header line 2, the last line, and a stride of 1.
            if (tt2 == null)
                tt2 = new int[] { 2,(int)oo,1};

            r.set_lines((int)oo ,tt2);

            // показываем окно
            var dlgr = r.ShowDialog();
            if (dlgr != System.Windows.Forms.DialogResult.OK)
            {
                return false;
            }

            var m = _storage.GetModelByName(p.NameExt);

            // Reloading reuses the existing model: it is cleared and refilled, and because m is
            // not null the button and handlers below are not attached a second time.
            if (m != null)
            {
                m.Reset(true,false);
                
            }

            IModel3DWithMetaData mm;
            if (m != null)
                mm = m;
            else
                mm = _storage.AddModel(p.NameExt, null, true, null, AddModeIfExists.Replace);
            
            if (mm == null)
                return false;

            mm.SetProperty("filepath", p.Path);

            int[] axises = r.get_axises_sel();
            int[] maxvals = r.get_lines();
            double[] maximums = r.get_maxumums();

            // The settings are saved before the data is read, so they are what the dialog shows on
            // the next load or reload of the same path.
            _storage.AddRawData(p.Path + "maximums", maximums);

            _storage.AddRawData(p.Path + "~>linelimits2", maxvals);
            _storage.AddRawData(p.Path + "~>linecount", (int)oo);
            _storage.AddRawData(p.Path + "axissel", axises);
            
            int line = 1;
            int idx = 0;
            while (!reader.EndOfStream)
            {
                line++;
                idx++;

                if (line % 10000 == 0) _storage.SetState(String.Format("Reading line {0}",line));
                // The hit values are set before each row is read, so every added pyramid carries
                // its own line number and the reader position at the start of that row, and
                // HitTested can later seek straight back to it.
                mm.HitValue = line;
                mm.HitValue2 = reader.GetPosition();
                var l = reader.ReadLine();

                // Line numbering counts the header as line 1, so the first data row is line 2; the
                // default limits { 2, linecount, 1 } therefore cover every data row with no
                // skipping.
                if (line >= maxvals[0])
                {
                    if (line > maxvals[1])
                        break;

                    // maxvals[2] is a stride: only every n-th row read is plotted, so 1 keeps
                    // every row and 10 keeps one in ten. idx counts rows from the first one read,
                    // not from maxvals[0]; a stride of zero would throw here.
                    if (idx % maxvals[2] == 0)
                    {
                        var lls = new Regex(@"\s+").Split(l.TrimStart());
                        // Rows with fewer than three fields are skipped, but an axis index beyond
                        // the field count or a non-numeric field will still throw on the lines
                        // below.
                        if (lls.Length < 3) continue;
                        double Visc = double.Parse(lls[axises[0]], CultureInfo.InvariantCulture);
                        double Chest = double.Parse(lls[axises[1]], CultureInfo.InvariantCulture);
                        double Weight = double.Parse(lls[axises[2]], CultureInfo.InvariantCulture);
                        // A point is kept only when the magnitude of each axis value is within the
                        // matching maximum, so a maximum of 5 keeps values from -5 to 5.
                        if (Math.Abs(Visc) > maximums[0])
                            continue;
                        if (Math.Abs(Chest) > maximums[1])
                            continue;
                        if (Math.Abs(Weight) > maximums[2])
                            continue;

                        double sz = 0.05;

                        // A negative colour index means no colour column; ColorValue then keeps
                        // whatever it was last set to.
                        if(axises[3]>=0)
                            mm.ColorValue = double.Parse(lls[axises[3]], CultureInfo.InvariantCulture);

                        mm.AddPyramid(new Point3D(Visc, Chest, Weight), sz, sz);
                    }
                }
            }
            reader.Close();

            if (m == null)
            {
                var reloadbutt = new Button();
                reloadbutt.Content = "Перезагрузить с новыми параметрами";
                reloadbutt.Tag = mm;
                reloadbutt.Click += reload_Click;
                mm.AddUIElement(reloadbutt, "",true);

                mm.HitTested += HitTested;
                mm.PropertyChanged += PropertyChanged;
            }

            _storage.SetState("Finalizing");
            mm.Refresh();
            // This reports the last line number reached, not the number of pyramids added.
            _storage.SetState(String.Format("Data loaded, {0} points.",line));
            _storage.MakeSelectedModel(mm.Name);
            return true;
        }

        void reload_Click(object sender, RoutedEventArgs e)
        {
            var model = (sender as Button).Tag as IModel3DWithMetaData;
            var path = (string)model.GetProperty("filepath");
            var fp = new FileProbe(path);
            Load(fp, _storage);
            fp.CloseHandles();
        }

        void HitTested(object sender, PropertyChangedEventArgs e)
        {
            var m = sender as IModel3DWithMetaData;
            var path = (string)m.GetProperty("filepath");
            var l = m.HitValue;
            var fpos = m.HitValue2;
            var reader = new FileProbe(path);
            reader.f.SetPosition(fpos);
            var line = reader.f.ReadLine();

            reader.CloseHandles();

            m.GetStorage().SetState(String.Format("Файл {0} строка {1} : {2}", reader.NameExt, l, line));
        }

        private void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
        }

    }
}
