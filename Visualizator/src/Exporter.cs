/*
 * Renders WPF elements to bitmaps and writes them to the clipboard, to image files or to an HTTP
 * upload, and exports Viewport3D scenes to 3D file formats through HelixToolkit exporters. Every
 * raster path renders through VisualUtility.CreateBitmapFromVisual at 72 dpi and then encodes the
 * result as JPEG or PNG. Uploads go through HttpPost, which builds a multipart body by hand. When
 * an upload succeeds, the server's reply is appended to the configured publish URL and opened. The
 * static filterindex is the only state shared between calls; it carries the last chosen image
 * format from one save dialog to the next.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.Transactions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Net;
using System.IO;
using Microsoft.Win32;
using HelixToolkit;

namespace Visualizator
{
    public class Exporter
    {
        /// <summary>
        /// -1 means no image dialog has been shown yet, so the dialog keeps its default filter.
        /// Afterwards it holds the index last chosen, whether that dialog was confirmed or
        /// cancelled.
        /// </summary>
        private static int filterindex = -1;
        public static void CopyToClipboard(FrameworkElement scene)
        {
            // The element is captured at its current on-screen size, with ActualWidth and
            // ActualHeight truncated to whole pixels; for example, 800.6 becomes 800.
            var height = (int)(scene.ActualHeight);
            var width = (int)(scene.ActualWidth);
            var dpi = 72;
            var bmp = VisualUtility.CreateBitmapFromVisual(width, height, dpi, scene);
            Clipboard.SetImage(bmp);
        }

        public static void SaveTo3DFile(Viewport3D scene)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "Wavefront (*.obj)|*.obj|XAML (*.xaml)|*.xaml|Kerkythea (*.xml)|*.xml|X3D (*.x3d)|*.x3d";
            if (dlg.ShowDialog() == true)
            {
                var path = string.Empty;
                path = dlg.FileName;
                IExporter exporter = null;
                // The exporter is chosen by extension, not by FilterIndex. GetExtension includes
                // the dot and the comparison is case-sensitive, so a name ending in ".OBJ" matches
                // no branch.
                var ext = Path.GetExtension(dlg.FileName);
                if (ext == ".xml")
                    exporter = new KerkytheaExporter(dlg.FileName);
                if (ext == ".obj" || ext ==".objz")
                    exporter = new ObjExporter(dlg.FileName);
                if (ext ==".xaml")
                    exporter = new XamlExporter(dlg.FileName);
                if (ext == ".x3d")
                    exporter = new X3DExporter(dlg.FileName);
                // An unmatched extension ends the method without writing anything.
                if (exporter == null)
                    return;
                exporter.Export(scene);
                // Close is called after Export so that the exporter releases its output file.
                exporter.Close();
            }
        }

        public static void SaveTo3DInet(Viewport3D scene, FrameworkElement sceneContainer)
        {
            // GetTempFileName creates an empty file. The model is written to that name with ".obj"
            // appended, for example "tmp1A2.tmp.obj", so both files have to be removed afterwards.
            var tempFile = Path.GetTempFileName();
            var file3d = tempFile + ".obj";
            Logger.Info("Exporting to temp file");
            var exporter = new HelixToolkit.ObjExporter(file3d);
            exporter.Export(scene);
            exporter.Close();

            Logger.Info("Generating preview");
            var height = (int)(sceneContainer.ActualHeight);
            var width = (int)(sceneContainer.ActualWidth);
            var dpi = 72;
            var bmp = VisualUtility.CreateBitmapFromVisual(width, height, dpi, sceneContainer);
            BitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            var stream = new MemoryStream();
            encoder.Save(stream);

            //read all bytes from the output stream.
            byte[] fileBytes = stream.ToArray();

            Logger.Info("Posting to Internet");
            // The JPEG preview is sent as the part named "data". The model file goes as a part
            // named by its extension without the dot, here "obj".
            var response = HttpPost(MainWindow.Config.PublishServerUrl + "/update/visual?get_file_url=1", fileBytes, new string[] { file3d });
            if (response != null)
            {
                // The reply body is appended to the base URL with no separator, so it has to carry
                // its own leading slash.
                var url = MainWindow.Config.PublishServerUrl + response;
                Logger.Info("Opening browser.");
                System.Diagnostics.Process.Start(url);
                Logger.Info("Done");
            }
            // The temporary export, and the empty file whose name it took, are deleted after the
            // upload attempt, whether or not it succeeded.
            File.Delete(file3d);
            File.Delete(tempFile);
        }

        public static void SaveToFileDialog(FrameworkElement scene)
        {
            MainWindow.TheEngine.MakeMainViewVisible();
            var dlg = new SaveFileDialog();
            dlg.Filter = "Jpg File (*.jpg)|*.jpg|Png Transparent File (*.png)|*.png|EPS File(*.eps)|*.eps";
            // The name is built from the current time down to the second, so saves made in
            // different seconds get different default names. The dialog adds the extension of the
            // selected filter.
            dlg.FileName = "Result-" + DateTime.Now.ToString("yyyy-MM-dd-") + "at" + DateTime.Now.ToString("-HH-mm-ss");
            if (filterindex >= 0)
                dlg.FilterIndex = filterindex;
            var dialogResult = dlg.ShowDialog();
            var path = string.Empty;
            // The index is saved before the result is checked, so a cancelled dialog still sets
            // the format offered next time.
            filterindex = dlg.FilterIndex;

            if (dialogResult == true)
            {
                path = dlg.FileName;
                SaveToFile(scene, path);
                var folder = Directory.GetParent(path);
                // SaveToFile catches its own errors, so the folder is opened even when writing the
                // image failed.
                System.Diagnostics.Process.Start(folder.FullName);
            }
        }

        /// <summary>
        /// When w is 0 or less, the element's own width is used. The height keeps the element's
        /// aspect ratio: an 800×600 element with w=400 gives h=(int)(400*0.75)=300. The method
        /// returns the JPEG bytes as a Base64 string.
        /// </summary>
        public static string SaveToJpegBase64(FrameworkElement scene, int w = 0)
        {
            if (w <= 0)
            {
                w = (int)scene.ActualWidth;
            }
            var h = (int)(w * (scene.ActualHeight / scene.ActualWidth));
            var bmp = VisualUtility.CreateBitmapFromVisual(w, h, 72, scene);
            BitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            var stream = new MemoryStream();
            encoder.Save(stream);

            //read all bytes from the output stream.
            byte[] fileBytes = stream.ToArray();
            var result = Convert.ToBase64String(fileBytes);
            return result;
        }

        public static void SaveToFile(FrameworkElement scene, string fileName)
        {
            try
            {
                var height = (int)(scene.ActualHeight);
                var width = (int)(scene.ActualWidth);
                var dpi = 72;
                var bmp = VisualUtility.CreateBitmapFromVisual(width, height, dpi, scene);
                // Only ".png" gets a PNG encoder. Every other extension, ".eps" included, is
                // written as JPEG.
                BitmapEncoder encoder;
                if (Path.GetExtension(fileName) == ".png")
                {
                    encoder = new PngBitmapEncoder();
                }
                else
                {
                    encoder = new JpegBitmapEncoder();
                }
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                try
                {
                    // Failures while creating the parent directory are ignored, so any real
                    // problem shows up at File.Create and is logged by the outer catch.
                    Directory.CreateDirectory(Directory.GetParent(fileName).FullName);
                }
                catch { }
                // For Eps we need anyway jpg to convert it to Eps via ImageMagick
                var rasterFileName = Path.GetExtension(fileName) == ".eps" ? fileName.Replace(".eps", ".jpg") : fileName;
                using (Stream stm = File.Create(rasterFileName))
                {
                    encoder.Save(stm);
                }
                Logger.Info("Saved raster image to file {0}", rasterFileName);
                if (Path.GetExtension(fileName) == ".eps")
                {
                    Logger.Info("Converting to EPS");
                    try
                    {
                        // The script receives convert.exe, the quoted JPEG path, "-compress none"
                        // and the output path prefixed with "eps2:", which selects ImageMagick's
                        // level-2 EPS writer.
                        var args = string.Format("convert.exe \"{0}\" -compress none \"eps2:{1}\"", rasterFileName, fileName);
                        Logger.Info("Invoking: scripting\\call_image_magick.cmd {0}", args);
                        // Process.Start does not wait for the script, so the EPS appears later and
                        // the JPEG stays on disk. The catch covers only a failure to start the
                        // script, whose path is resolved relative to the current directory.
                        System.Diagnostics.Process.Start("scripting\\call_image_magick.cmd", args);
                    }
                    catch
                    {
                        Logger.Info("Failed to convert to EPS. Please install ImageMagick: http://www.imagemagick.org ##title");
                    }
                }
            }
            catch
            {
                // Every failure is logged rather than thrown, so callers cannot tell from a return
                // whether the file was written.
                Logger.Info("Failed to save image to file {0} ##title", fileName);
            }
        }

        /// <summary>
        /// Same preview upload as SaveTo3DInet, but with no model file attached.
        /// </summary>
        public static void SaveToInet(FrameworkElement scene)
        {
            var height = (int)(scene.ActualHeight);
            var width = (int)(scene.ActualWidth);
            var dpi = 72;
            var bmp = VisualUtility.CreateBitmapFromVisual(width, height, dpi, scene);
            BitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            var stream = new MemoryStream();
            encoder.Save(stream);

            //read all bytes from the output stream.
            byte[] fileBytes = stream.ToArray();
            var response = HttpPost(MainWindow.Config.PublishServerUrl + "/update/visual?get_file_url=1", fileBytes);
            if (response != null)
            {
                var url = MainWindow.Config.PublishServerUrl + response;
                Logger.Info("Opening browser.");
                System.Diagnostics.Process.Start(url);
                Logger.Info("Done");
            }
        }

        /// <summary>
        /// Writes the opening boundary, one part per file, then the JPEG part named "data", then
        /// the closing boundary. It returns the response body as a string. If connecting or reading
        /// the response fails, it shows a message box and returns null.
        /// </summary>
        public static string HttpPost(string uri, byte[] bytes, string[] files = null)
        {
            // The boundary is the current tick count in hex, so it changes from call to call. The
            // body must not contain the boundary text.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each part begins with "--", the boundary and CRLF. The first one is written here;
            // the later ones come from partEndBytes.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("--" + boundary + "\r\n");

            System.Net.HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
            webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webrequest.Method = "POST";
            webrequest.KeepAlive = true;

            Logger.Info("Pushing to inet {0} bytes", bytes.Length);
            Stream requestStream = null;
            try
            {
                // The connection is opened here, so an unreachable server is reported at this
                // point, before any body is written.
                requestStream = webrequest.GetRequestStream();
            }
            catch (Exception exc)
            {
                webrequest = null;
                Logger.Info("Failed");
                System.Windows.MessageBox.Show(exc.Message, "Cannot connect to server");
                return null;
            }


            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    const string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                    // For a path like "…\x.tmp.obj", the part name is "obj" and the filename is
                    // the full local path.
                    string formitem = string.Format(formdataTemplate, Path.GetExtension(files[i]).Replace(".", ""), files[i]);
                    byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);

                    requestStream.Write(formitembytes, 0, formitembytes.Length);
                    var fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read);
                    var buffer = new byte[1024];
                    int bytesRead = 0;

                    var info = new FileInfo(files[i]);
                    // Convert.ToInt32 throws for files larger than int.MaxValue bytes. An empty
                    // file never enters the loop, so the division below never sees zero.
                    var total = Convert.ToInt32(info.Length);
                    var done = 0;

                    Logger.Info("Pushing to inet, file size {0} bytes", total);
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        requestStream.Write(buffer, 0, bytesRead);
                        done += bytesRead;
                        // done*100 is computed as a long so that it cannot overflow; for example,
                        // 512 of 2048 bytes gives 25.
                        Logger.Progress((int)((done * 100L) / total));
                    }
                    // The line break before the boundary belongs to it, not to the file's content.
                    byte[] partEndBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                    requestStream.Write(partEndBytes, 0, partEndBytes.Length);
                    fileStream.Close();
                }
            }

            const string resultFormdataTemplate = "Content-Disposition: form-data; name=\"data\"; filename=\"image.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n";
            // The template has no placeholders, so Format returns it unchanged.
            string resultFormitem = string.Format(resultFormdataTemplate, string.Empty);
            byte[] resultFormitembytes = System.Text.Encoding.UTF8.GetBytes(resultFormitem);
            requestStream.Write(resultFormitembytes, 0, resultFormitembytes.Length);

            requestStream.Write(bytes, 0, bytes.Length);

            // A boundary followed by "--" closes the multipart body; the server reads nothing
            // after it.
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(trailer, 0, trailer.Length);
            requestStream.Close();

            Logger.Info("Reading responce");

            WebResponse responce = null;
            try
            {
                // GetResponse throws for HTTP error statuses as well as for network failures, so
                // both end up in the catch.
                responce = webrequest.GetResponse();
                var responceStream = responce.GetResponseStream();
                var sr = new StreamReader(responceStream);

                webrequest = null;
                Logger.Info("Done");
                return sr.ReadToEnd();
            }
            catch (Exception exc)
            {
                webrequest = null;
                Logger.Info("Failed");
                System.Windows.MessageBox.Show(exc.Message, "HttpPost: Request error");
                if (responce != null)
                {
                    responce.Close();
                    responce = null;
                }
            }
            // Reached only after the catch has run.
            return null;
        }

    }
}
