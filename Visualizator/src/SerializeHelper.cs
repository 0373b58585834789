using System;
using System.Windows.Media;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Visualizator
{
    class SerializeHelper
    {
        public static String SerializeColor(Color color)
        {
            // Alpha is written only when not fully opaque, giving #AARRGGBB; opaque colours give
            // #RRGGBB.
            if (color.A != 255)
                return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
            return String.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        public static Color DeserializeColor(String color)
        {
            var result = new Color();
            // Input without a leading '#' yields an all-zero colour; an empty string throws on the
            // index.
            if (color[0] == '#')
            {
                var colorData = UInt32.Parse(color.Substring(1), NumberStyles.HexNumber);
                result.B = (byte)colorData;
                colorData >>= 8;
                result.G = (byte)colorData;
                colorData >>= 8;
                result.R = (byte)colorData;
                colorData >>= 8;
                // Only strings longer than 7 characters carry alpha, so "#RRGGBB" is always
                // opaque.
                result.A = color.Length > 7 ? (byte)colorData:(byte)255;
            }
            return result;
        }
    }

    /// <summary>
    /// Deep copies of serializable values.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Throws when the value is not serializable.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (ReferenceEquals(source, null))
                return source;
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// Lets a session or state file name only the types the program writes there: its own and Contracts' types,
    /// primitives, strings, the 3D values (points, vectors, matrices), and lists, arrays and nullables of these. A file from
    /// elsewhere that names any other type is refused before that type is built.
    /// </summary>
    public sealed class SessionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!IsAllowed(type))
                throw new SerializationException("A session or state file cannot hold " + type.FullName);
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            if (type.IsGenericType)
                return (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Nullable<>)) &&
                       type.GetGenericArguments().All(IsAllowed);
            return type.IsPrimitive || type == typeof(string) ||
                   type.Assembly == typeof(SessionBinder).Assembly || type.Assembly == typeof(Contracts.Range).Assembly ||
                   type.IsValueType && type.Namespace == "System.Windows.Media.Media3D";
        }
    }

    /// <summary>
    /// A Color that BinaryFormatter can store (System.Windows.Media.Color is not serializable).
    /// </summary>
    [Serializable]
    public struct SerializableColor
    {
        public byte A, R, G, B;

        public static explicit operator SerializableColor(Color color)
        {
            return new SerializableColor { A = color.A, R = color.R, G = color.G, B = color.B };
        }

        public static explicit operator Color(SerializableColor color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// The colour as Color writes it, for history titles.
        /// </summary>
        public override string ToString()
        {
            return ((Color)this).ToString();
        }
    }
}
