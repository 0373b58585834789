using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator
{
	public partial class LightDialogBox
	{
		/// <summary>
		/// Dialog that edits a light's title, type, position or direction and colour; on OK it builds
		/// a new light under the same name instead of mutating the existing one.
		/// </summary>
		private readonly ILightWithMetaData _lightWithMetaData;

		/// <summary>
		/// The edited light, set when the dialog closes with OK.
		/// </summary>
		public LightWithMetaData LightWithMetaData { get; private set; }

		public LightDialogBox(ILightWithMetaData lightWithMetaData)
		{
			InitializeComponent();
			_lightWithMetaData = lightWithMetaData;
			txtName.Text = lightWithMetaData.Title;
			txtColor.Text = SerializeHelper.SerializeColor(lightWithMetaData.BaseColor);
			var light = lightWithMetaData.Light;
			if (light is PointLight)
			{
				cbType.SelectedIndex = 0;
				txtVector.Text = ((PointLight)light).Position.ToString(CultureInfo.InvariantCulture);
			}
			else if (light is DirectionalLight)
			{
				cbType.SelectedIndex = 1;
				txtVector.Text = ((DirectionalLight)light).Direction.ToString(CultureInfo.InvariantCulture);
			}
			else
			{
				cbType.SelectedIndex = 2;
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Color color;
			// Unparsable text keeps the light's colour, position or direction.
			try { color = (Color)ColorConverter.ConvertFromString(txtColor.Text); }
			catch (Exception) { color = _lightWithMetaData.BaseColor; }
			Light light;
			if (cbType.SelectedIndex == 0)
			{
				var point = _lightWithMetaData.Light is PointLight ? ((PointLight)_lightWithMetaData.Light).Position : new Point3D();
				try { point = Point3D.Parse(txtVector.Text); }
				catch (Exception) { }
				light = new PointLight(color, point);
			}
			else if (cbType.SelectedIndex == 1)
			{
				var direction = _lightWithMetaData.Light is DirectionalLight ? ((DirectionalLight)_lightWithMetaData.Light).Direction : new Vector3D(0, 0, -1);
				try { direction = Vector3D.Parse(txtVector.Text); }
				catch (Exception) { }
				light = new DirectionalLight(color, direction);
			}
			else
			{
				light = new AmbientLight(color);
			}
			LightWithMetaData = new LightWithMetaData(light, _lightWithMetaData.Name, txtName.Text, _lightWithMetaData.Visible);
			DialogResult = true;
			Close();
		}

		private void CbType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			lblVector.Content = Utils.GetUIString(cbType.SelectedIndex == 1 ? "Direction" : "Point");
			txtVector.IsEnabled = cbType.SelectedIndex != 2;
		}
	}
}
