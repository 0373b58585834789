/*
 * Wraps a WPF light with a name, title, visibility and a brightness factor that scales the light's
 * colour from a stored base colour. Setting Brightness recomputes that colour and reports the
 * change with its old and new values. SetProperty routes the brightness name to the same setter so
 * a history step can restore it. Custom serialization stores the light kind as a one-letter code
 * with its direction or position, plus the transform matrix, the brightness and the base colour
 * packed into one integer.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;
using Contracts;

namespace Visualizator
{
	[Serializable]
	public class LightWithMetaData : ObjectWithMetaData, ILightWithMetaData
	{
		public const string BRIGHTNESS_PROPERTY = "Brightness";

		private readonly Light _light;

		/// <summary>
		/// Multiplier on BaseColor's red, green and blue. A value of 1.0 reproduces the base
		/// colour.
		/// </summary>
		private double _brightness;

		public LightWithMetaData() {}

		public Color BaseColor { get; private set; }

		public LightWithMetaData(Light light, string name, string title = null, bool visible = true)
		{
			_light = light;
			Name = name;
			Title = title??name;
			Visible = visible;

			// The light's colour at construction becomes the fixed base that brightness scales
			// from.
			BaseColor = light.Color;
			_brightness = 1.0;
		}

		public Light Light
		{
			get { return _light; }
		}

		public double Brightness
		{
			get { return _brightness; }
			set
			{
				var prev = _brightness;
				_brightness = value;
				// Alpha is kept, and each channel is multiplied and then truncated by the byte
				// cast. For example, base red 255 at brightness 0.7 gives 178.
				_light.Color = Color.FromArgb(BaseColor.A,
					(byte) (BaseColor.R*_brightness),
					(byte) (BaseColor.G*_brightness),
					(byte) (BaseColor.B*_brightness)
					);

				NotifyPropertyChanged(BRIGHTNESS_PROPERTY, prev, _brightness, true);
			}
		}

		#region Serialization

		protected LightWithMetaData(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			var argb = info.GetInt32("lbc");
			// Reverses the packing in GetObjectData, taking alpha from the top byte down to blue
			// in the lowest.
			BaseColor = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
			var lightType = info.GetString("lt");
			if (lightType == "d")
			{
				_light = new DirectionalLight {Direction = (Vector3D) info.GetValue("ld", typeof (Vector3D))};
			}
			else if (lightType == "a")
			{
				_light = new AmbientLight();
			}
			else if (lightType == "p")
			{
				_light = new PointLight {Position = (Point3D) info.GetValue("lp", typeof (Point3D))};
			}
			// Set only after BaseColor and _light exist, because the setter rewrites the light's
			// colour from them. The light's colour itself is not stored.
			Brightness = info.GetDouble("lbr");
			_light.Transform = new MatrixTransform3D((Matrix3D) info.GetValue("ltr", typeof (Matrix3D)));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("ltr", Light.Transform.Value);
			info.AddValue("lbr", _brightness);
			var baseColor = BaseColor;
			// Packs the colour as bytes from high to low, because + binds tighter than <<. For
			// example, A 1, R 16, G 32, B 48 gives 0x01102030.
			var packedColor = ((((baseColor.A << 8) + baseColor.R) << 8) + baseColor.G << 8) + baseColor.B;
			info.AddValue("lbc",packedColor);
			if (Light is DirectionalLight)
			{
				info.AddValue("lt", "d");
				info.AddValue("ld", ((DirectionalLight)Light).Direction);
			}
			else if (_light is AmbientLight)
				info.AddValue("lt", "a");
			else if (_light is PointLight)
			{
				info.AddValue("lt", "p");
				info.AddValue("lp", ((PointLight)Light).Position);
			}
		}

		#endregion

		#region Overrides of ObjectWithMetaData

		public override void SetProperty(string propertyName, object value)
		{
			switch (propertyName)
			{
				case BRIGHTNESS_PROPERTY:
					Brightness = (double)value;
					break;
				default:
					base.SetProperty(propertyName, value);
					break;
			}
		}

		/// <summary>
		/// Read counterpart of SetProperty by name. Any name it does not handle yields null.
		/// </summary>
		public object GetProperty(string propertyName)
		{
			switch (propertyName)
			{
				case BRIGHTNESS_PROPERTY:
					return Brightness;
				default:
					// The base class has no GetProperty; it sets Title and Visible, so those are read here.
					return propertyName == TITLE_PROPERTY ? (object)Title : propertyName == VISIBLE_PROPERTY ? (object)Visible : null;
			}
			
		}

		#endregion
	}
}
