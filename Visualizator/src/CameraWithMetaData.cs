using System;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;
using Contracts;
namespace Visualizator
{
	/// <summary>
	/// Камера с мета-данными.
	/// </summary>
	[Serializable]
	public class CameraWithMetaData: ObjectWithMetaData, ICameraWithMetaData
	{
		/// <summary>
		/// Создаёт новый экземпляр класса CameraWithMetaData.
		/// </summary>
		/// <param name="camera">Камера.</param>
		/// <param name="name">Имя камеры.</param>
		/// <param name="title">Заголовок камеры.</param>
		/// <param name="rotationEnabled">Доступно ли вращение камеры.</param>
		/// <param name="zoomEnabled">Доступно ли изменение поля зрения &amp; разрешения.</param>
		/// <param name="moveInPerpendicularPlaneEnabled">Доступно ли перемещение в плоскости экрана.</param>
		/// <param name="moveInParallelPlaneEnabled">Доступно ли перемещение вперед/назад.</param>
		public CameraWithMetaData(ProjectionCamera camera, string name, string title = null, bool rotationEnabled = true,
			bool zoomEnabled = true, bool moveInPerpendicularPlaneEnabled = true, bool moveInParallelPlaneEnabled = true)
		{
			RotationEnabled = rotationEnabled;
			ZoomEnabled = zoomEnabled;
			MoveInPerpendicularPlaneEnabled = moveInPerpendicularPlaneEnabled;
			MoveInParallelPlaneEnabled = moveInParallelPlaneEnabled;
			Camera = camera;
			Name = name;
			// A null title falls back to the name. An empty title is kept as is.
			Title = title ?? name;
			Transform = Transform3D.Identity;
			// This sets the field directly, so no scale event fires during construction.
			_scale = new Vector3D(1, 1, 1);
		}

		/// <summary>
		/// Камера.
		/// </summary>
		public ProjectionCamera Camera { get; set; }

		/// <summary>
		/// Событие изменения масштаба.
		/// </summary>
		public event ScaleChanged OnScaleChanged;

		/// <summary>
		/// Координата X камеры.
		/// </summary>
		public double X
		{
			get { return Camera.Position.X; }
			set
			{
				// Point3D is a value type, so the position is copied, changed and assigned back.
				// Changing a field of the copy alone would leave the camera unmoved. The same
				// applies to Y and Z.
				var pos = Camera.Position;
				pos.X = value;
				Camera.Position = pos;
			}
		}

		/// <summary>
		/// Координата Y камеры.
		/// </summary>
		public double Y
		{
			get { return Camera.Position.Y; }
			set
			{
				var pos = Camera.Position;
				pos.Y = value;
				Camera.Position = pos;
			}
		}

		/// <summary>
		/// Координата Z камеры.
		/// </summary>
		public double Z
		{
			get { return Camera.Position.Z; }
			set
			{
				var pos = Camera.Position;
				pos.Z = value;
				Camera.Position = pos;
			}
		}

		/// <summary>
		/// Трансформация для объекта.
		/// </summary>
		public Transform3D Transform { get; set; }

		/// <summary>
		/// Доступно ли вращение камеры.
		/// </summary>
		public bool RotationEnabled { get; private set; }

		/// <summary>
		/// Доступно ли изменение поля зрения &amp; разрешения.
		/// </summary>
		public bool ZoomEnabled { get; private set; }

		/// <summary>
		/// Доступно ли перемещение в плоскости экрана.
		/// </summary>
		public bool MoveInPerpendicularPlaneEnabled { get; private set; }

		/// <summary>
		/// Доступно ли перемещение вперед/назад.
		/// </summary>
		public bool MoveInParallelPlaneEnabled { get; private set; }

		private Vector3D _scale;

		/// <summary>
		/// Масштаб.
		/// </summary>
		public Vector3D Scale
		{
			get { return _scale; }
			set
			{
				var oldScale = _scale;
				_scale = value;
				// The event is raised only when the new scale differs from the old one and at
				// least one handler is attached. Assigning an equal vector raises nothing.
				if (oldScale != _scale && OnScaleChanged != null)
					OnScaleChanged(_scale);
			}
		}

		/// <summary>
		/// Десериализация камеры.
		/// </summary>
		/// <param name="info">Информация о сериализации.</param>
		/// <param name="context">Контекст потока сериализации.</param>
		protected CameraWithMetaData(SerializationInfo info, StreamingContext context): base(info, context)
		{
			RotationEnabled = info.GetBoolean("re");
			ZoomEnabled = info.GetBoolean("ze");
			MoveInParallelPlaneEnabled = info.GetBoolean("mpa");
			MoveInPerpendicularPlaneEnabled = info.GetBoolean("mpe");
			// Only the matrix is stored, so the transform always comes back as a MatrixTransform3D
			// whatever its type was when saved.
			Transform = new MatrixTransform3D((Matrix3D)info.GetValue("tr", typeof(Matrix3D)));
			// Writing the field directly keeps OnScaleChanged from firing during restore.
			_scale = (Vector3D) info.GetValue("sc", typeof(Vector3D));
			var cType = info.GetString("cty");
			// Any type code other than "p" rebuilds an OrthographicCamera, which then reads the
			// "cw" width key.
			if(cType == "p")
				Camera = new PerspectiveCamera((Point3D)info.GetValue("cp", typeof(Point3D)),
					(Vector3D)info.GetValue("cl", typeof(Vector3D)),
					(Vector3D)info.GetValue("cu", typeof(Vector3D)),
					info.GetDouble("cfov"));
			else
				Camera = new OrthographicCamera((Point3D)info.GetValue("cp", typeof(Point3D)),
					(Vector3D)info.GetValue("cl", typeof(Vector3D)),
					(Vector3D)info.GetValue("cu", typeof(Vector3D)),
					info.GetDouble("cw"));
			// The plane distances and the camera transform are not constructor arguments, so they
			// are applied after the camera is built.
			Camera.FarPlaneDistance = info.GetDouble("cfpd");
			Camera.NearPlaneDistance = info.GetDouble("cnpd");
			Camera.Transform = new MatrixTransform3D((Matrix3D)info.GetValue("ctr", typeof(Matrix3D)));
		}

		/// <summary>
		/// Заполняет данные сериализации.
		/// </summary>
		/// <param name="info">Информация о сериализации.</param>
		/// <param name="context">Контекст потока сериализации.</param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// These keys must match the names read by the deserialization constructor. Values are
			// read back by name, so their order does not matter.
			base.GetObjectData(info, context);
			info.AddValue("re", RotationEnabled);
			info.AddValue("ze", ZoomEnabled);
			info.AddValue("mpe", MoveInPerpendicularPlaneEnabled);
			info.AddValue("mpa", MoveInParallelPlaneEnabled);
			info.AddValue("tr", Transform.Value);
			info.AddValue("sc", _scale);
			info.AddValue("cp", Camera.Position);
			info.AddValue("cu", Camera.UpDirection);
			info.AddValue("cl", Camera.LookDirection);
			info.AddValue("cfpd", Camera.FarPlaneDistance);
			info.AddValue("cnpd", Camera.NearPlaneDistance);
			info.AddValue("ctr", Camera.Transform.Value);
			if (Camera is PerspectiveCamera)
			{
				info.AddValue("cty", "p");
				info.AddValue("cfov", ((PerspectiveCamera)Camera).FieldOfView);
			}
			else if (Camera is OrthographicCamera)
			{
				info.AddValue("cty", "o");
				info.AddValue("cw", ((OrthographicCamera)Camera).Width);
			}
		}
	}
}
