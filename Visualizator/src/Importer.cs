/*
 * Finds loader plugins and uses them to load files into storage. DoImport composes MEF parts from
 * the plugin directory and copies the imported filters into FilterFactories, where AddRubyLoader
 * can add wrapped Ruby loaders too. StartAll starts each registered filter against a storage.
 * LoadData lets every filter score the file through Feel and takes the top scorer, or asks the
 * user when the GUI is allowed and more than one filter scores above zero. It then runs the load
 * inside a history transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Contracts;
using Microsoft.Scripting.Hosting;
using Visualizator.History;
using System.IO;

namespace Visualizator
{
	public class Importer
	{
		private AggregateCatalog _catalog;

		/// <summary>
		/// Instances come only through Instance, which is backed by the nested creator class.
		/// </summary>
		protected Importer()
		{
		}

		public static Importer Instance
		{
			get { return ImporterCreator.Instance; }
		}

		/// <summary>
		/// Filled by ComposeParts in DoImport and empty of meaning before it.
		/// </summary>
		[ImportMany(typeof (IFilter))]
		public IEnumerable<IFilter> Filters { set; get; }

		[ImportMany(typeof (IUIControlFactory))]
		public IEnumerable<IUIControlFactory> UIControls { set; get; }

		public void DoImport()
		{
			Logger.Info("DoImport ##start");

			// Each call builds a new catalog and container. Filters are appended to
			// FilterFactories, not replacing what it already holds.
			_catalog = new AggregateCatalog();
			//load from directory
			_catalog.Catalogs.Add(new DirectoryCatalog(MainWindow.PluginPath));

			CompositionContainer container = new CompositionContainer(_catalog);

			container.ComposeParts(this);

			foreach (IFilter filter in Filters)
			{
				AddFilter(filter);
			}

			Logger.Info("DoImport ##done");
		}

		public void AddFilter(IFilter filter)
		{
			FilterFactories.Add(filter);
		}

		/// <summary>
		/// The dynamic object must expose name(), or the runtime binder throws when it is logged,
		/// after the filter has already been added.
		/// </summary>
		public void AddRubyLoader(dynamic loader)
		{
            AddFilter(new RubyProxyFilter(loader));
            Logger.Info("Importer: added Ruby Loader {0}", loader.name());
		}

		public ObservableCollection<IFilter> FilterFactories = new ObservableCollection<IFilter>();

		public void StartAll(IStorage s)
		{
			Logger.Info("StartAll ##start");

			foreach (IFilter filter in FilterFactories)
			{
				filter.Start(s);
			}

			Logger.Info("StartAll ##done");
		}

        /// <summary>
        /// Static, so the user's last choice is remembered across calls; it is matched by ToString,
        /// marked in the dialog and preselected.
        /// </summary>
        public static string last_chosen_filter_name = "";

		/// <summary>
		/// Returns true only when a filter was chosen and its Load returned true. A missing file,
		/// cancelling the dialog, no scoring filter, or a Load that returns false or throws all
		/// give false.
		/// </summary>
		public bool LoadData(string filepath, IStorage s, bool GuiAllowed = false, string source_type = "unknown2")
		{
            if (!File.Exists(filepath))
            {
                string err = String.Format("Файл не найден {0}", filepath);
                Logger.Info(err);
                Logger.Eventry("load_data_fail", "comment", "file not found", "source", source_type);
                if (GuiAllowed)
                    MessageBox.Show(err);
                return false;
            }

            bool result = false;
            FileProbe fp = new FileProbe(filepath);
            fp.GuiAllowed = GuiAllowed;
            Logger.Eventry("load_data", "filename", fp.NameExt, "filesize", fp.FileSize.ToString(), "source", source_type);

			
			List<KeyValuePair<IFilter, double>> list = new List<KeyValuePair<IFilter, double>>();

			bool was_at_least_one_plugin = false;
			IFilter selected_plugin = null;

			// Starting at zero means a filter must score strictly above zero to be chosen. Ties
			// keep the earlier filter: scores 0.5, 0.8, 0.8 select the second one.
			double mostfeel = 0;

            Logger.Info("******** Importer: feeling file {0}", fp.Name);

			foreach (IFilter filter in FilterFactories)
			{
                double num = filter.Feel(fp);
                if (num > mostfeel)
                {
                    mostfeel = num;
                    selected_plugin = filter;
                }

				if (num > 0)
				{
					list.Add(new KeyValuePair<IFilter, double>(filter, num));
				}
				Logger.Info("{0} from filter {1}", num, filter.ToString());
			}
			//если имеется несколько контроллеров способных запуститься с файлом относимся к выбору через gui менее презрительно
			list.Sort(delegate(KeyValuePair<IFilter, double> firstPair,
				KeyValuePair<IFilter, double> nextPair)
				{
					// Sorts by score in descending order, so the dialog lists the best scorer
					// first.
					return nextPair.Value.CompareTo(firstPair.Value);
				}
				);

            // With a single scoring filter no dialog is shown, and the top scorer picked above is
            // used.
            if (GuiAllowed && list.Count > 1)
            {
                ChooseLoaderWindow chooseLoaderWindow = new ChooseLoaderWindow();
                chooseLoaderWindow.Owner = MainWindow.TheEngine;

                // Index 0 is the top scorer and is kept unless the remembered filter appears in
                // the list.
                int last_chosen_index = 0;
                foreach (KeyValuePair<IFilter, double> keyValuePair in list.ToArray())
                {
                    string descr = string.Format("{0} {1}", keyValuePair.Value, keyValuePair.Key.ToString());
                    if (keyValuePair.Key.ToString() == last_chosen_filter_name)
                    {
                        descr += " *****";
                        last_chosen_index = chooseLoaderWindow.listFilters.Items.Count;
                    }
                    chooseLoaderWindow.listFilters.Items.Add(descr);
                }

                chooseLoaderWindow.listFilters.SelectedIndex = last_chosen_index;
                chooseLoaderWindow.listFilters.Focus();

                bool? dialogResult = chooseLoaderWindow.ShowDialog();
                if (dialogResult != null && (bool) dialogResult)
                {
                    // The dialog rows were added in list order, so the selected row index maps
                    // directly to the list entry.
                    selected_plugin = list.ToArray()[chooseLoaderWindow.listFilters.SelectedIndex].Key;
                    last_chosen_filter_name = selected_plugin.ToString();
                }
                else
                {
                    selected_plugin = null;
                    result = true;//cancel
                    Logger.Eventry("load_data_fail", "comment", "user click cancel on choose filters dialog", "filename", fp.NameExt, "filesize", fp.FileSize.ToString());
                    fp.CloseHandles();
                    return false;
                }
            }

			// The measured time covers the load, the history bookkeeping and the model refresh.
			DateTime dt = DateTime.Now;
			if (selected_plugin != null)
			{
				was_at_least_one_plugin = true;
				var fileHistoryItem = new FileLoadedHistoryItem(fp);
				HistoryManager historyManager = HistoryManager.Instance;
				// The transaction groups the changes made by Load under the file history item.
				// Because exceptions are caught below, StopTransaction and Add also run when the
				// load fails.
				historyManager.StartTransaction(fileHistoryItem);
				try
				{
					if (selected_plugin.Load(fp, s))
					{
						result = true; // УРА 
					}
				}
				catch (Exception exc)
				{
					// A loader that throws on the file has failed to load it, as one that returns false.
					Logger.Info("Loader failed: {0}", exc.Message);
				}
				historyManager.StopTransaction();
				historyManager.Add(fileHistoryItem, false);
                s.RefreshUpdatedModels();
                TimeSpan ts = DateTime.Now - dt;
                Logger.Eventry("load_data_ok", "loader", selected_plugin.ToString(), "value", ts.TotalSeconds.ToString(), "filename", fp.NameExt, "filesize", fp.FileSize.ToString());
			}

            // Handles opened by FileProbe are released on every path that reaches this point; the
            // cancel path releases them before it returns.
            fp.CloseHandles();

			if (!result)
			{
				// The flag separates a chosen filter that failed from the case where no filter
				// scored above zero.
				string bad_message = (was_at_least_one_plugin ? "Selected plugin cannot load this file." : "No plugin detected for this file. ##title");
				Logger.Info(bad_message);
                Logger.Eventry("load_data_fail", "loader", selected_plugin == null ? "none" : selected_plugin.ToString(), "comment", was_at_least_one_plugin ? "Selected plugin cannot load this file" : "No plugin detected for this file.", "filename", fp.NameExt, "filesize", fp.FileSize.ToString());
			}
			return result;
		}

        private sealed class ImporterCreator
		{
			/// <summary>
			/// The type initializer runs once, on first access to Instance, so every caller shares
			/// one Importer.
			/// </summary>
			static ImporterCreator()
			{
				Instance = new Importer();
			}

            public static Importer Instance { get; private set; }

		}
	}
}
