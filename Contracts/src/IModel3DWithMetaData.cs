using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace Contracts
{
    /// <summary>
    /// Трехмерная визуальная модель, у которой можно записывать данные в наперед заданные свойства,
    /// не зная их типа, и существует два особых источника света: как абсолютный свет и подсветка от источника
    /// света на фоне.
    /// </summary>
    public interface IModel3DWithMetaData : IModelPropertyAccessor,IObjectWithMetaData
    {
        /// <summary>
        /// Adds a named property whose value is read and written through the given accessor.
        /// </summary>
        void AddProperty<T>(string propertyName, IModelPropertyAccessor modelPropertyAccessor);
        void RemoveProperty(string propertyName);
        IEnumerable<string> GetProperties();
        /// <summary>
        /// Attaches an editing control to a property. An empty title leaves the title unset.
        /// </summary>
        void SetControl(string propertyName, UIControl control, string title = "");
        UIControl GetControl(string propertyName);
        Type GetPropertyType(string propertyName);

        void Refresh(bool finalize_geometry_construction = true);
        /// <summary>
        /// Returns whether a refresh took place.
        /// </summary>
        bool RefreshIfNeeded();

        /// <summary>
        /// Модель с прямыми источниками света
        /// </summary>
        ModelVisual3D Model { get; }
        MeshGeometry3D Mesh { get; set; }

        /// <summary>
        /// Цвет модели
        /// </summary>
        SolidColorBrush Color { get; set; }

        /// <summary>
        /// Цвет модели
        /// </summary>
        string ColorStr { set; }

        /// <summary>
        /// Цвет подсветки, которую может вносить данная модель
        /// </summary>
        SolidColorBrush BackColor { get; set; }

        /// <summary>
        /// Цвет подсветки, которую может вносить данная модель
        /// </summary>
        string BackColorStr { set; }

        /// <summary>
        /// Прозрачность модели
        /// </summary>
        double Opacity { get; set; }
        /// <summary>
        /// Redeclared with new, so this model's own Visible hides the base one.
        /// </summary>
        new bool Visible { get; set; }
        bool Outline { get; set; }

        new string Title { get; set; }

        /// <summary>
        /// Returns the index of the node, for use with AddTriangle.
        /// </summary>
        int AddNode(double x, double y, double z);
        int AddNode(Point3D A);
        void AddTriangleSeparate(Point3D A, Point3D B, Point3D C);
        void AddTriangleSeparate(double xA, double yA, double zA, double xB, double yB, double zB, double xC, double yC, double zC);
        void AddTriangle(int A, int B, int C);
        /// <summary>
        /// AddTriangleTrusted may skip the checks done by AddTriangle, so the indices must already
        /// be valid.
        /// </summary>
        void AddTriangleTrusted(int A, int B, int C);
        /// <summary>
        /// More meridians and parallels give a smoother sphere but more triangles.
        /// </summary>
        void AddSphere(Point3D c, double r, int meridians = 24, int parallels = 12);
        void AddSphere(double x, double y, double z, double r, int meridians = 24, int parallels = 12);
        void AddPoint(Point3D p, double thickness = 0.01);
        void AddPoint(double x, double y, double z, double thickness = 0.01);
        void AddTruncCone(Point3D p1, double r1, Point3D p2, double r2, bool addBases = false, int meridians = 20);
        void AddCone(Point3D p1, Point3D p2, double r2, bool addBase = false, int meridians = 20);
        void AddCylinder(Point3D p1, Point3D p2, double r, bool addBases = false, int meridians = 20);
        void AddLine(Point3D p1, Point3D p2, double thickness = 0.01, int meridians = 8);
        void AddPolyline(IEnumerable<Point3D> p, double thickness = 0.01, bool isClosed = false, int meridians = 8);
        void AddBox(Point3D center, double xLength, double yLength, double zLength);
        void AddPlane(Point3D center, double sideLength, double height);
        void AddPyramid(Point3D center, double sideLength, double height);

        void AddUIElement(FrameworkElement element, string text = "", bool isTextOnTop=true);
        IEnumerable<IUIElementWithMetaData> GetUIElements();

        /// <summary>
        /// Сброс модели до начального состояния
        /// </summary>
        /// <param name="geometry">Отчисить данные геометрии</param>
        /// <param name="ui_elements">Отчистить 3д элементы, связанные с данной моделью</param>
        void Reset(bool geometry = true, bool ui_elements = false);

        /// <summary>
        /// Передает значение, которое объект может записать в MyMaterial цвет
        /// </summary>
        double ColorValue { get; set; }

        /// <summary>
        /// Value used in hit testing.
        /// </summary>
        int HitValue { get; set; }

        /// <summary>
        /// Номер грани
        /// </summary>
        long HitValue2 { get; set; }

        /// <summary>
        /// Per-axis factors that are kept out of scaling.
        /// </summary>
        Vector3D Unscalable { get; set; }

        ScaleTransform3D ScaleTransform { get; set; }

        /// <summary>
        /// Evenet по тестированию объекта
        /// </summary>
        event PropertyChangedEventHandler HitTested;

        /// <summary>
        /// Получить доступ к хранилищу
        /// </summary>
        /// <returns>Объект хранилище</returns>
        IStorage GetStorage();

        /// <summary>
        /// Returns the scene storage.
        /// </summary>
        IStorage GetScene();

        /// <summary>
        /// Raised when ScaleTransform changes.
        /// </summary>
        event ScaleChanged OnScaleChanged;
    }
}
