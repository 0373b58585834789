using System.Net;
using System.IO;
using System.Windows.Media;
using System;
using System.Windows;
using System.Windows.Controls;
using WPFLocalizeExtension.Extensions;

namespace Visualizator
{
    /// <summary>
    /// Вспомогательные методы.
    /// </summary>
    class Utils
    {
        /// <summary>
        /// Looks up key under the Visualizator:Strings resource dictionary in the current UI
        /// culture.
        /// </summary>
        public static string GetUIString(string key)
        {
            string text;
            (new LocTextExtension("Visualizator:Strings:" +key)).ResolveLocalizedValue(out text);
            return text;
        }
        /// <summary>
        /// Метод, который отсылает GET-запрос и получает данные.
        /// </summary>
        /// <param name="address">URI, куда необходимо отправлять запрос.</param>
        /// <returns>Результат на странице address, полученный посредством GET-запроса.</returns>
    	public static string GetPageAsString(Uri address)
        {
            try
            {
                string site = "";
                // отправляем запрос
                HttpWebRequest httpWebRequest = WebRequest.Create(address) as HttpWebRequest;
                // получаем ответ
                using (HttpWebResponse respone = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(respone.GetResponseStream());
                    // считываем весь ответ и записываем в переменную
                    site = streamReader.ReadToEnd();
                }
                // возвращаем сайт
                return site;
            }
            catch (System.Exception)
            {
                // Any failure, network or otherwise, is returned as an empty string, the same as
                // an empty page.
                return "";
            }
        }

        /// <summary>
        /// Метод, который возвращает объект SolidColorBrush, определяемый по заданному HEX-цвету.
        /// </summary>
        /// <param name="myColor">Цвет в формате HEX.</param>
        /// <returns>Цвет в виде SolidColorBrush.</returns>
        public static SolidColorBrush GetColorFromStr(string myColor)
        {
            if (myColor.IndexOf('#') == 0) // color as #FF00FF
            {
                if (myColor.Length == 7)
                {
                    //return color in format #FF00FF
                    return new SolidColorBrush(Color.FromArgb(255,
                        Convert.ToByte(myColor.Substring(1, 2), 16), Convert.ToByte(myColor.Substring(3, 2), 16), Convert.ToByte(myColor.Substring(5, 2), 16)));
                }
                else {
                    // Each short-form digit is multiplied by 17, so "#F0D" gives FF, 00, DD.
                    if (myColor.Length == 4)
                    {
                        //return color in format #F0D
                        return new SolidColorBrush(Color.FromArgb(255,
                            Convert.ToByte(Convert.ToByte(myColor.Substring(1, 1), 16) * 17 ), Convert.ToByte(Convert.ToByte(myColor.Substring(2, 1), 16) * 17), Convert.ToByte(Convert.ToByte(myColor.Substring(3, 1), 16) * 17)));
                    }
                    else
                        return GetColorFromStr("#f00"); // bad color format
                }
            }
            else
            {
                // Named colours go through WPF's ColorConverter; "transparent" in any case, and
                // the empty string, give the transparent brush.
                if (myColor.ToLower() != "transparent" && myColor != "")
                {
                    string colorStr = myColor;
                    Color colorFromRgb
                        = (Color)ColorConverter.ConvertFromString(colorStr);
                    return new SolidColorBrush(colorFromRgb);
                }
                else
                    return Brushes.Transparent;
            }
        }
    }
}
