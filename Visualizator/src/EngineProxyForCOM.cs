/*
 * Exposes engine loading, storage, export and file lookup through COM to scripts in the scripting
 * browser. Paths coming from scripts are unescaped before any file access. ExecScript runs GUI
 * code and then hands a JPEG snapshot of the viewport back to the page.
 */
using System.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Visualizator
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	[ComVisible(true)]
	public class EngineProxyForCOM
    {
		public void LoadData(string path)
		{
			MainWindow.TheEngine.LoadData(ScriptedPathToNormalPath(path), true, "com_proxy_load_data");
		}

		public void LoadDataWithRelative(string path, string relative)
		{
			string fullPath = FindDataFile(path, relative);
			// FindDataFile returns an empty string when neither candidate file exists.
			if (fullPath.Length > 0) {
				MainWindow.TheEngine.LoadData(ScriptedPathToNormalPath(fullPath), true, "com_proxy_load_data_rel");
			} else {
				Logger.Info("File not found");
			}
		}
		
		public void OpenFolderFor(string path, string relative)
		{
			string fullPath = FindValidDir(path, relative);
			if (fullPath.Length > 0) {
                Process.Start(fullPath);
			}
		}

		public string FindValidDir(string path, string relative)
		{
            string fullPath = FindDataFile(path, relative);
			if (fullPath.Length > 0) {
                return GetDirFromFile(fullPath);
			}
			return "";
		}
		
		/// <summary>
		/// Checks relative first, then path, and returns "" if neither exists; with relative
		/// "a.obj" missing and path "c:\x\a.obj" present, it returns path. The result is still
		/// escaped text, so callers convert it again.
		/// </summary>
		public string FindDataFile(string path, string relative)
		{
			string fileName = path;
			if (File.Exists(ScriptedPathToNormalPath(relative))) {
				fileName = relative;
			}
			return (File.Exists(ScriptedPathToNormalPath(fileName)))? fileName: "";
		}
		
		public string GetFullPathFor(string relative)
		{
			return Path.GetFullPath(ScriptedPathToNormalPath(relative));
		}
		
		public string GetDirFromFile(string file)
		{
			return Path.GetDirectoryName(GetFullPathFor(file));
		}
		
		/// <summary>
		/// Turns the quote entity and the typographic single quote into the plain quote characters
		/// that scripts cannot pass directly.
		/// </summary>
		private string ScriptedPathToNormalPath(string p)
		{
			return p.Replace("&quot;", "\"").Replace("‘", "'");
		}

		public void LoadDataDialog()
		{
			MainWindow.TheEngine.LoadDataDialog("com_proxy_dialog");
		}
		
		public string GetLang()
		{
			// Any locale name containing "ru" counts as Russian; every other name gives "en".
			if (MainWindow.Config.LocaleString.IndexOf("ru") >= 0) {
				return "ru";
			}
			return "en";
		}
		
		public void ClearHistory()
		{
			// Names are joined by plain concatenation, so WebbyDir must end with a directory
			// separator.
			File.Delete(MainWindow.WebbyDir + "history.js");
			File.Copy(MainWindow.WebbyDir + "history.js.clear", MainWindow.WebbyDir + "history.js");
		}
		
		public Storage Storage()
		{
			return MainWindow.TheStorage;
		}
		
		public Exporter Exporter()
		{
			return MainWindow.TheExporter;
		}

        public void ExecScript(string code)
        {
			Logger.Info("Executing GUI script... ##start");
            MainWindow.TheEngine.executingGuiScript = true;
            MainWindow.TheEngine.ExecScriptString(code, null, true);
            MainWindow.TheEngine.executingGuiScript = false;
            // The snapshot goes to the page's exec_finished function as an inline data-URI image.
            string imageData = Visualizator.Exporter.SaveToJpegBase64(MainWindow.TheEngine.viewPortContainer, 192);
			string imageCode = "<img src='data:image/jpeg;base64," + imageData + "' />";
            MainWindow.TheEngine.scriptingBrowser.InvokeScript("exec_finished", new object[] {imageCode});
			Logger.Info("Executing GUI script done ##done");
        }
	}
}
