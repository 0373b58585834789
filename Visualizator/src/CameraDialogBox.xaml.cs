/*
 * Lets the user edit a camera's title, projection type and its one projection parameter in a
 * dialog. The constructor fills the controls from the given camera. The click handler builds a new
 * camera of the chosen type, copies the old camera's placement onto it, stores it back and closes
 * with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Contracts;

namespace Visualizator
{
	public partial class CameraDialogBox
	{
		private ICameraWithMetaData _cameraWithMetaData;

		public CameraDialogBox( ICameraWithMetaData cameraWithMetaData)
		{
			InitializeComponent();
			_cameraWithMetaData = cameraWithMetaData;
			txtName.Text = _cameraWithMetaData.Title;
			var projectionCamera = cameraWithMetaData.Camera;
			// Any camera that is not a PerspectiveCamera is read as orthographic, with its width
			// shown as the parameter.
			if (projectionCamera is PerspectiveCamera)
			{
				cbType.SelectedIndex = 0;
				txtParam.Text = ((PerspectiveCamera)projectionCamera).FieldOfView.ToString();
			}
			else
			{
				cbType.SelectedIndex = 1;
				txtParam.Text = ((OrthographicCamera)projectionCamera).Width.ToString();
			}

		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			_cameraWithMetaData.Title = txtName.Text;
			double parms;
			// Text that does not parse falls back to 30, which becomes either the field of view or
			// the width.
			if (!double.TryParse(txtParam.Text,out parms)) parms = 30.0;
			ProjectionCamera camera;
			if (cbType.SelectedIndex == 0)
					camera= new PerspectiveCamera{ FieldOfView = parms};
			else
				camera = new OrthographicCamera {Width = parms, NearPlaneDistance = double.NegativeInfinity};
			// The old camera is replaced rather than changed, so its position and both directions
			// must be carried over.
			var projectionCamera = _cameraWithMetaData.Camera;
			camera.Position = projectionCamera.Position;
			camera.LookDirection = projectionCamera.LookDirection;
			camera.UpDirection = projectionCamera.UpDirection;
			_cameraWithMetaData.Camera = camera;
			DialogResult = true;
			Close();
		}

		private void CbType_OnSelectionChanged(object sender, SelectionChangedEventArgs e2)
		{
			lblParam.Content = Utils.GetUIString(cbType.SelectedIndex == 0 ? "FieldOfView" : "Width");
		}
	}
}
