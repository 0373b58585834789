/*
 * Builds and holds a WPF 3D model whose mesh is assembled from nodes and triangles that callers
 * add, together with named properties that scene UI controls can read and write. Shape helpers
 * such as spheres, cones, boxes and polylines reduce to AddNode and AddTriangle calls. Triangles
 * are kept in a sorted table with an edge index, so that Refresh, through FinalizeConstruction,
 * can flip untrusted triangles to agree with their neighbours before writing the mesh's triangle
 * indices. Refresh then picks a solid or gradient-texture material, applies the back material and
 * outline, and clears NeedRefresh. Properties go through SetProperty and GetProperty: built-in
 * names map to typed members, and other names go to registered accessors or a loose value table.
 * Position and an optional camera-driven scale are combined into the model transform, and the
 * mesh, colours, opacity and outline flag are saved and restored through ISerializable.
 */
using Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Visualizator
{
    /// <summary>
    /// The Serializable attribute, the GetObjectData override and the protected serialization
    /// constructor together give custom serialization. Only the base data and the entries written
    /// in GetObjectData survive a round trip. All other state comes from field initializers and
    /// Init.
    /// </summary>
    [Serializable]
    public class Model3DWithMetaData : ObjectWithMetaData, IModel3DWithMetaData
    {
        /// <summary>
        /// These property names are handled directly in the switch statements of SetProperty and
        /// GetProperty. Init registers each of them with this instance as its own accessor. Color,
        /// BackColor and Opacity are registered only when no external model is passed.
        /// </summary>
        public const string COLOR_PROPERTY = "Color";
        public const string BACK_COLOR_PROPERTY = "BackColor";
        public const string OPACITY_PROPERTY = "Opacity";
        public const string OUTLINE_PROPERTY = "Outline";

        #region Transformations
        /// <summary>
        /// Gets/Sets position of model.
        /// </summary>
        public Vector3D Pos
        {
            get { return pos; }
            // Assigning the whole vector rebuilds the transform once. Setting X, Y and Z one by
            // one rebuilds it three times.
            set { pos = value; ApplyTransform(); }
        }
        /// <summary>
        /// Gets/Sets position of model by X
        /// </summary>
        public double X
        {
            get { return pos.X; }
            // pos is a field of struct type, so this changes the field's component in place rather
            // than a copy, before the transform is rebuilt.
            set { pos.X = value; ApplyTransform(); }
        }
        /// <summary>
        /// Gets/Sets position of model by Y
        /// </summary>
        public double Y
        {
            get { return pos.Y; }
            set { pos.Y = value; ApplyTransform(); }
        }
        /// <summary>
        /// Gets/Sets position of model by Z
        /// </summary>
        public double Z
        {
            get { return pos.Z; }
            set { pos.Z = value; ApplyTransform(); }
        }
        /// <summary>
        /// Method to apply position changes
        /// </summary>
        private void ApplyTransform()
        {
            // Each call replaces Model.Transform with the scale transform (kept for Unscalable)
            // followed by a fresh translation by pos.
            Model.Transform = new Transform3DGroup { Children = { ScaleTransform, new TranslateTransform3D(pos) } };
        }
        #endregion

        #region IModelPropertyAccessor

        /// <summary>
        /// Maps each registered property name to the object that reads and writes its value.
        /// AddProperty fills this table and propertyTypes together, so adding a name twice throws
        /// from Dictionary.Add.
        /// </summary>
        Dictionary<string, IModelPropertyAccessor> propertyAccessors = new Dictionary<string, IModelPropertyAccessor>();
        /// <summary>
        /// Declared value type for each property. SetControl compares it with the control's
        /// ControlledType. SetProperty records a type on the first write of a name that has no
        /// accessor.
        /// </summary>
        Dictionary<string, Type> propertyTypes = new Dictionary<string, Type>();
        /// <summary>
        /// Holds at most one UI control per property name, because SetControl uses Add.
        /// </summary>
        Dictionary<string, UIControl> propertyControls = new Dictionary<string, UIControl>();

        /// <summary>
        /// Values of properties that have no accessor. SetProperty's default branch fills it and
        /// GetProperty reads it back.
        /// </summary>
        Dictionary<string, object> propertiesAndTheirValues = new Dictionary<string, object>();
        /// <summary>
        /// Handlers that SetProperty attached to property values implementing
        /// INotifyPropertyChanged. They are kept so the handler can be detached when a different
        /// object replaces the value.
        /// </summary>
        Dictionary<string, PropertyChangedEventHandler> propertyChangedEventHandlers = new Dictionary<string, PropertyChangedEventHandler>();

        /// <summary>
        /// Gets collection of properties that can be reffered
        /// </summary>
        /// <returns>Collection of propterty names</returns>
        public IEnumerable<string> GetProperties()
        {
            // Union returns accessor-backed names first, then loose values not already listed,
            // with duplicates dropped.
            return propertyAccessors.Keys.Union(propertiesAndTheirValues.Keys);
        }
        /// <summary>
        /// Sets control for property
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <param name="control">Assosiated control</param>
        public void SetControl(string propertyName, UIControl control, string title = "")
        {
            // The indexer throws KeyNotFoundException if the property was never typed, so
            // AddProperty or a first SetProperty must come before this call. The type match is
            // exact: a control for a base type does not match a derived property type.
            if (propertyTypes[propertyName] != control.ControlledType)
            {
                throw new Exception("Property type inconsist");
            }
            // Add throws if the property already has a control, so a second control needs
            // RemoveProperty first.
            propertyControls.Add(propertyName, control);
            control.Title = title;
        }
        /// <summary>
        /// Gets control for property
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Сontrol, assosiated with property</returns>
        public UIControl GetControl(string propertyName)
        {
            // Unlike GetPropertyType, an unknown name yields null instead of an exception.
            if (!propertyControls.ContainsKey(propertyName))
            {
                return null;
            }
            else
            {
                return propertyControls[propertyName];
            }
        }
        /// <summary>
        /// Gets type of property
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Type of appropriate value</returns>
        public Type GetPropertyType(string propertyName)
        {
            // Throws KeyNotFoundException for a name that was never typed.
            return propertyTypes[propertyName];
        }
        #endregion

        #region UI Elements

        /// <summary>
        /// Created in Init, so both constructors start with an empty list. Reset with ui_elements
        /// true clears it.
        /// </summary>
        List<IUIElementWithMetaData> _uiElements;
        /// <summary>
        /// Gets all UI Elements
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IUIElementWithMetaData> GetUIElements()
        {
            // Returns the list itself, so elements added later are visible through an earlier
            // result.
            return _uiElements;
        }
        /// <summary>
        /// Adds UI element
        ///  element - element to add
        ///  text - text to show near UI element
        ///  isTextOnTop - should text be above control
        /// </summary>
        public void AddUIElement(IUIElementWithMetaData element)
        {
            _uiElements.Add(element);
        }
        /// <summary>
        /// Wraps a plain WPF element with its caption text and caption-placement flag before
        /// storing it.
        /// </summary>
        public void AddUIElement(FrameworkElement element, string text = "", bool isTextOnTop = true)
        {
            _uiElements.Add(new UIElementWithMetaData(element, text, isTextOnTop));
        }
        #endregion

        #region PropertyChanges
        
        /// <summary>
        /// Registers property with its accessor
        /// </summary>
        public void AddProperty<T>(string propertyName, IModelPropertyAccessor modelPropertyAccessor)
        {
            // The accessor table is filled first. On a duplicate name that Add throws, and no type
            // is recorded.
            propertyAccessors.Add(propertyName, modelPropertyAccessor);
            propertyTypes.Add(propertyName, typeof(T));
        }

        /// <summary>
        /// Variant that takes the type by name and also creates and attaches a default control
        /// titled with the property name.
        /// </summary>
        public void AddProperty(string typename, string propertyName, IModelPropertyAccessor modelPropertyAccessor)
        {
            propertyAccessors.Add(propertyName, modelPropertyAccessor);
            propertyTypes.Add(propertyName, Type.GetType(typename));

            Type WantedType = System.Type.GetType(typename);
            // Uses the first control factory that Storage returns for the resolved type. First
            // throws InvalidOperationException if there is none.
            SetControl(propertyName, new List<IUIControlFactory>(Storage.Instance.GetControlFactoryByType(WantedType)).First().NewControl, propertyName);
        }

        /// <summary>
        /// Removes the name from the accessor, type and control tables. A value kept in
        /// propertiesAndTheirValues and any change handler remain. Dictionary.Remove ignores names
        /// that are absent.
        /// </summary>
        public void RemoveProperty(string propertyName)
        {
            propertyAccessors.Remove(propertyName);
            propertyTypes.Remove(propertyName);
            propertyControls.Remove(propertyName);
        }

        /// <summary>
        /// Gets model itself containing all visual data
        /// </summary>
        public ModelVisual3D Model { get; private set; }
        /// <summary>
        /// Mesh geometry
        /// </summary>
        public MeshGeometry3D Mesh
        {
            get
            {
                return _mesh;
            }
            set
            {
                // The new mesh reaches the rendered model only when Refresh assigns _mesh to the
                // geometry model.
                _mesh = value;
            }
        }

        /// <summary>
        /// Gets/Sets opacity to the model
        /// </summary>
        public double Opacity
        {
            get
            {
                // Reads the front brush. The setter keeps the back and texture brushes at the same
                // opacity, and Refresh copies this value onto the texture brush again.
                return _material.Brush.Opacity;
            }
            set
            {
                // Returning on an equal value avoids cloning three brushes for no change.
                if (value == Opacity)
                {
                    return;
                }
                // Keeps opacityRange in step, so GetProperty(Opacity) reports the value set here.
                opacityRange.Value = value;

                // Each brush is cloned before its opacity changes, because a brush may be frozen
                // or shared. For example, Brushes.LightGreen, set in Init, is frozen, and
                // modifying it directly would throw.
                Brush copy = _material.Brush.Clone();
                copy.Opacity = value;

                _material.Brush = copy;

                Brush backCopy = _backMaterial.Brush.Clone();
                backCopy.Opacity = value;

                _backMaterial.Brush = backCopy;

                Brush texCopy = _texMaterial.Brush.Clone();
                texCopy.Opacity = value;

                _texMaterial.Brush = texCopy;
            }
        }

        /// <summary>
        /// Gets/Sets Color to the model
        /// </summary>
        public SolidColorBrush Color
        {
            get
            {
                // The cast holds as long as the front material only receives SolidColorBrush
                // values, as Init and this setter give it.
                return (SolidColorBrush)_material.Brush;
            }
            set
            {
                // This compares brush references, so a new brush of the same colour is still
                // assigned.
                if (value == Color)
                {
                    return;
                }
                // Setting Brush on the existing DiffuseMaterial keeps the material object. A
                // geometry model already using that material shows the new colour without another
                // Refresh.
                _material.Brush = value;
            }
        }
        /// <summary>
        /// Sets color from string value
        /// </summary>
        public string ColorStr
        {
            set
            {
                // Parses through Utils.GetColorFromStr and goes through the Color setter directly,
                // so no property-change notification is raised as SetProperty would raise one.
                Color = Utils.GetColorFromStr(value);
            }
        }

        public string BackColorStr
        {
            set
            {
                BackColor = Utils.GetColorFromStr(value);
            }
        }

        /// <summary>
        /// Gets/Sets back color to the model
        /// </summary>
        public SolidColorBrush BackColor
        {
            get
            {
                return (SolidColorBrush)_backMaterial.Brush;
            }
            set
            {
                // This is a reference comparison, as in Color.
                if (value == BackColor)
                {
                    return;
                }
                _backMaterial.Brush = value;
            }
        }
        /// <summary>
        /// Sets property
        /// </summary>
        /// <param name="propertyName">Name of property we want to set</param>
        /// <param name="value">The value to set</param>
        public override void SetProperty(string propertyName, object value)
        {
            // The old value is read before anything changes, so the notification at the end
            // carries the previous value. For Color and BackColor it is a boxed Color struct, so
            // the reference comparison below always treats it as different from the new value.
            object oldValue = GetProperty(propertyName);
            PropertyChangedEventHandler oldHandler = propertyChangedEventHandlers.ContainsKey(propertyName) ?
                                                            propertyChangedEventHandlers[propertyName] : null;
            // Detaches the handler only when a different object replaces the old value. Setting
            // the same instance again keeps its subscription.
            if ((oldValue != value) && (oldValue is INotifyPropertyChanged) && (oldHandler != null))
            {
                (oldValue as INotifyPropertyChanged).PropertyChanged -= oldHandler;
                propertyChangedEventHandlers.Remove(propertyName);
                oldHandler = null;
            }
            // A handler is attached only when none remains, so setting the same notifying instance
            // twice does not subscribe twice.
            if ((value is INotifyPropertyChanged) && (oldHandler == null))
            {
                try
                {
                    // The clone is taken now, so each later change event reports the value as it
                    // was at this call as the old value, and the live value from GetProperty as
                    // the new one.
                    object cloned = ObjectCopier.Clone(value);
                    propertyChangedEventHandlers[propertyName] = (a, b) =>
                    {
                        NotifyPropertyChanged(propertyName, cloned, GetProperty(propertyName), false);
                    };
                    (value as INotifyPropertyChanged).PropertyChanged += propertyChangedEventHandlers[propertyName];
                }
                catch (Exception)
                {
                    // If cloning fails, no handler is attached and in-place changes to this value
                    // raise no notification from here. The assignment below still takes place.
                    Logger.Debug("SetProperty: cannot clone " + propertyName + " of " + value.GetType());
                }
            }

            // SerializableColor is turned into a WPF Color first, so the Color and BackColor
            // branches and the final notification all see a Color.
            if (value is SerializableColor)
            {
                value = (Color)((SerializableColor)value);
            }

            switch (propertyName)
            {
                // Built-in names cast the value directly, so a value of the wrong type throws
                // InvalidCastException.
                case VISIBLE_PROPERTY:
                    Visible = (bool)value;
                    break;
                case TITLE_PROPERTY:
                    Title = (string)value;
                    break;
                case OUTLINE_PROPERTY:
                    Outline = (bool)value;
                    break;
                case COLOR_PROPERTY:
                    // A new brush is built with the current opacity, so changing the colour does
                    // not reset transparency.
                    Color = new SolidColorBrush((Color)value)
                    {
                        Opacity = Opacity
                    };
                    break;
                case BACK_COLOR_PROPERTY:
                    BackColor = new SolidColorBrush((Color)value)
                    {
                        Opacity = Opacity
                    };
                    break;
                case OPACITY_PROPERTY:
                    // The whole Range object is kept. Its current value then drives the Opacity
                    // setter, which writes back into this same Range.
                    opacityRange = (Range)value;
                    Opacity = opacityRange.Value.Value;
                    break;
                default:{
                        // Other names go to their registered accessor, or else into the loose
                        // value table. The loose value's type is recorded only on its first write,
                        // and value.GetType() there throws NullReferenceException for a null
                        // value.
                        if (propertyAccessors.ContainsKey(propertyName))
                        {
                            propertyAccessors[propertyName].SetProperty(propertyName, value);
                        }
                        else
                        {
                            propertiesAndTheirValues[propertyName] = value;
                            if (!propertyTypes.ContainsKey(propertyName))
                            {
                                propertyTypes.Add(propertyName, value.GetType());
                            }
                        }
                        break;
                    }
            }

            // Visible and Title changes raise no notification from this method.
            if ((propertyName != VISIBLE_PROPERTY) && (propertyName != TITLE_PROPERTY))
            {
                NotifyPropertyChanged(propertyName, oldValue, value, true);
            }
        }
        /// <summary>
        /// Gets property
        /// </summary>
        /// <param name="propertyName">Name of property we want to get</param>
        /// <returns>The value of property</returns>
        public object GetProperty(string propertyName)
        {
            // Built-in names are read from typed members. Color and BackColor return the Color
            // struct rather than the brush, which matches what SetProperty accepts.
            switch (propertyName)
            {
                case VISIBLE_PROPERTY:
                    return Visible;
                case TITLE_PROPERTY:
                    return Title;
                case OUTLINE_PROPERTY:
                    return Outline;
                case COLOR_PROPERTY:
                    return Color.Color;
                case BACK_COLOR_PROPERTY:
                    return BackColor.Color;
                case OPACITY_PROPERTY:
                    return opacityRange;
            }
            // Registered accessors take precedence over the loose table. An unknown name returns
            // null rather than throwing.
            if (!propertyAccessors.ContainsKey(propertyName))
            {
                if (!propertiesAndTheirValues.ContainsKey(propertyName))
                {
                    return null;
                }
                else
                {
                    return propertiesAndTheirValues[propertyName];
                }
            }
            else
            {
                return propertyAccessors[propertyName].GetProperty(propertyName);
            }
        }
        #endregion

        /// <summary>
        /// Initializes, if no model with metadata passed
        ///  injects default meta data like Visible, Color, Opacity
        /// </summary>
        private void Init(ModelVisual3D model = null)
        {
            #region UIElements
            // Init runs once from each constructor. Within it, each SetControl must follow its
            // AddProperty, because SetControl looks up the type that AddProperty has just
            // recorded.
            _uiElements = new List<IUIElementWithMetaData>();
            #endregion

            #region VISIBLE
            AddProperty<bool>(VISIBLE_PROPERTY, this);
            // Visibility uses a CheckBox control looked up by control type. Color, BackColor and
            // Opacity below use the first factory for their value type.
            IUIControlFactory ccf = Storage.Instance.GetControlFactoryByName(typeof(CheckBox));
            UIControl cc = ccf.NewControl;
            SetControl(VISIBLE_PROPERTY, cc, "Visibility");
            #endregion

            // Outline is registered before the early return, so Visible and Outline exist even
            // when an external model is wrapped.
            _outline = false;
            AddProperty<bool>(OUTLINE_PROPERTY, this);
            SetControl(OUTLINE_PROPERTY, Storage.Instance.GetControlFactoryByName(typeof(CheckBox)).NewControl, OUTLINE_PROPERTY);

            // The same ScaleTransform3D object is used by ApplyTransform and ScaleChanged, so
            // camera scale changes alter it in place.
            ScaleTransform = new ScaleTransform3D(1,1,1);
            // With an external model the method ends here. No materials, mesh, triangle tables or
            // hit lists are created, and Color, BackColor and Opacity are not registered.
            if (model != null)
            {
                Model = model;
                Model.Transform = this.ScaleTransform;
                return;
            }

            // Sets the default front and back colours and an empty gradient brush for texturing.
            // Refresh adds blue-to-red stops to that gradient when it has none.
            _material = new DiffuseMaterial(Brushes.LightGreen);
            _backMaterial = new DiffuseMaterial(Brushes.Green);
            _texMaterial = new DiffuseMaterial(new LinearGradientBrush());
            // Both collections start empty, with room for three items.
            _mesh = new MeshGeometry3D() { Positions = new Point3DCollection(3), TriangleIndices = new Int32Collection(3) };
            _geometryModel = new GeometryModel3D();
            
            // The model starts with an empty GeometryModel3D and the scale transform. Refresh
            // attaches the mesh and material later.
            Model = new ModelVisual3D()
            {
                Content = _geometryModel,
                Transform = this.ScaleTransform
            };



            #region COLOR
            //на случай, если мы захотим менять так же кисти не для цвета объекта, то это нужно зарегистрировать отдельно
            AddProperty<Color>(COLOR_PROPERTY, this);
            SetControl(COLOR_PROPERTY, new List<IUIControlFactory>(Storage.Instance.GetControlFactoryByType(typeof(Color))).First().NewControl, COLOR_PROPERTY);
            #endregion

            #region BACKCOLOR
            AddProperty<Color>(BACK_COLOR_PROPERTY, this);
            SetControl(BACK_COLOR_PROPERTY, new List<IUIControlFactory>(Storage.Instance.GetControlFactoryByType(typeof(Color))).First().NewControl, BACK_COLOR_PROPERTY);
            #endregion

            #region OPACITY
            // The Opacity control is chosen by the Range type, the same type recorded for
            // OPACITY_PROPERTY, so the type check in SetControl passes.
            AddProperty<Range>(OPACITY_PROPERTY, this);
            SetControl(OPACITY_PROPERTY, new List<IUIControlFactory>(Storage.Instance.GetControlFactoryByType(typeof(Range))).First().NewControl, OPACITY_PROPERTY);
            #endregion

            // The triangle table is ordered by the sorted vertex triple. Two triangles with the
            // same three vertices in any order get equal keys, and the second _trs.Add throws.
            _trs = new SortedDictionary<TriangleKey, TriangleInfo>(keyComparer);
            _edges = new EdgeDictionary();
            _hasUntrusted = false;

            HitValuesList = new List<int>();
            HitValuesList2 = new List<long>();
            HittingMode = false;
            HittingMode2 = false;
            // These go through the property setters, which switch HittingMode and HittingMode2
            // back on. After Init, every AddNode therefore appends to both hit lists, with -1
            // until other hit values are assigned.
            HitValue = -1;
            HitValue2 = -1;
        }

        /// <summary>
        /// Builds default state through Init, then overwrites it with saved values. The key strings
        /// must match the ones GetObjectData writes.
        /// </summary>
        protected Model3DWithMetaData(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Init();

            // Set on the field rather than the Outline property, so no Refresh runs before the
            // mesh is restored.
            _outline = info.GetBoolean("mo");

            // This flag says whether mesh, colours and opacity were saved.
            if (info.GetBoolean("mme")) {
                _mesh = new MeshGeometry3D() {
                    Positions = new Point3DCollection((List<Point3D>)info.GetValue("mmp", typeof(List<Point3D>))),
                    TriangleIndices = new Int32Collection((List<Int32>)info.GetValue("mmti", typeof(List<Int32>)))
                };

                // Colours come back as SerializableColor and are converted to Color for new
                // brushes. Opacity is applied after them, so the Opacity setter works on the new
                // brushes.
                Color = new SolidColorBrush((Color)(SerializableColor)info.GetValue("mc", typeof(SerializableColor)));
                BackColor = new SolidColorBrush((Color)(SerializableColor)info.GetValue("mbc", typeof(SerializableColor)));
                Opacity = info.GetDouble("mop");
            }

            // The restored mesh is complete: finalizing it would rebuild it from the empty triangle table.
            Refresh(false);
        }

        /// <summary>
        /// Constructor that takes new name for model and title.
        ///  If title not set, name is set title
        ///  If model set, sets the metadata of model
        /// </summary>
        public Model3DWithMetaData(string name, string title = null, bool visible = true, ModelVisual3D model = null)
        {
            // Visibility, name and title go to fields and the base Name before Init registers the
            // properties that read them.
            _visible = visible;
            Name = name;
            _title = title ?? name; //если title==null, то _title = name
            TexturingMode = false;
            absoluteTexturingMode = false;
            Init(model);
        }

        /// <summary>
        /// Public and settable. ApplyTransform puts whatever object this holds first in the
        /// transform group, while ScaleChanged edits that object in place.
        /// </summary>
        public System.Windows.Media.Media3D.ScaleTransform3D ScaleTransform { get; set; }
        #region Private data
        bool _outline;

        /// <summary>
        /// Per-node values kept alongside Positions. AddNode appends to them while HittingMode or
        /// HittingMode2 is on, and FireHitTested reads them by the hit triangle's first vertex
        /// index.
        /// </summary>
        List<int> HitValuesList;
        List<long> HitValuesList2;
        /// <summary>
        /// Set by every node or triangle addition and cleared at the start of Refresh.
        /// RefreshIfNeeded checks it.
        /// </summary>
        public bool NeedRefresh;
        GeometryModel3D _geometryModel;
        MeshGeometry3D _mesh;
        DiffuseMaterial _material;
        DiffuseMaterial _backMaterial;
        /// <summary>
        /// Holds a LinearGradientBrush. Each node's texture coordinate X picks its position along
        /// that gradient.
        /// </summary>
        public DiffuseMaterial _texMaterial;
        /// <summary>
        /// Set by SetColorRange. Refresh then uses absolute gradient mapping instead of the 0 to 1
        /// bounding-box mapping.
        /// </summary>
        private bool absoluteTexturingMode;

        /// <summary>
        /// The temporary gradient stop added by ShowTemporaryTextureValue, kept so it can be
        /// removed on the next call.
        /// </summary>
        private GradientStop mousePaletteSel;

        Vector3D pos = new Vector3D(0, 0, 0);
        /// <summary>
        /// Backs GetProperty(Opacity). SetProperty replaces it as a whole, and the Opacity setter
        /// updates its Value.
        /// </summary>
        Range opacityRange = new Range(1, 0, 1);

        //store not finalized triangles
        SortedDictionary<TriangleKey, TriangleInfo> _trs;
        /// <summary>
        /// Maps each undirected edge to the triangles that share it, so that new triangles can be
        /// linked to their neighbours for the orientation pass.
        /// </summary>
        EdgeDictionary _edges;
        /// <summary>
        /// Becomes true once any triangle is added without trust. Only then does
        /// FinalizeConstruction run the orientation pass.
        /// </summary>
        bool _hasUntrusted;
        /// <summary>
        /// Shared comparers. The EdgeDictionary constructor reads edgeComparer, and static
        /// initialisation sets it before any instance builds _edges.
        /// </summary>
        static TriangleKeyComparer keyComparer = new TriangleKeyComparer();
        static TriangleComparer trComparer = new TriangleComparer();
        static EdgeComparer edgeComparer = new EdgeComparer();

        /// <summary>
        /// Only X is used. It becomes the texture coordinate of each node added while TexturingMode
        /// is on.
        /// </summary>
        public Point _ColorValuePoint;
        /// <summary>
        /// Decides both whether AddNode writes texture coordinates and which material Refresh uses.
        /// The ColorValue setter and the bulk colour methods turn it on; Reset with geometry turns
        /// it off.
        /// </summary>
        public bool TexturingMode;
        public int _HitValue;
        public long _HitValue2;

        /// <summary>
        /// FireHitTested fills these with the indices and positions of the hit triangle's three
        /// vertices.
        /// </summary>
        public int HitIndex1;
        public int HitIndex2;
        public int HitIndex3;

        public Point3D HitPoint1;
        public Point3D HitPoint2;
        public Point3D HitPoint3;

        bool HittingMode;
        bool HittingMode2;
        #endregion

        
        /// <summary>
        /// A zero vector means no axis is kept from scaling.
        /// </summary>
        private Vector3D _unscalable;

        #region ColorValue and HitValue
        // Single values are stored in lists
        // usage: assign high resolution color/hit value (to memorize), set ColorValue then call AddNode
        // All nodes must have ColorValue
        public double ColorValue
        {
            get
            {
                return _ColorValuePoint.X;
            }
            set
            {
                // Setting a colour value also turns TexturingMode on. It stays on until
                // Reset(geometry) or a direct assignment to the field.
                _ColorValuePoint.X = value;
                TexturingMode = true;
            }
        }

        public int HitValue { 
            get
            { 
                return _HitValue;
            } 
            set
            {
                // As with ColorValue, assigning turns recording on, here into HitValuesList for
                // each following AddNode.
                _HitValue = value;
                HittingMode = true;
            }
        }

        public long HitValue2
        {
            get
            {
                return _HitValue2;
            }
            set
            {
                _HitValue2 = value;
                HittingMode2 = true;
            }
        }
        #endregion
        #region Nodes adding
        public int AddNode(Point3D p)
        {
            // Returns the new node's index, which the AddTriangle methods take. For example, with
            // 5 nodes already present it returns 5.
            NeedRefresh = true;
            _mesh.Positions.Add(p);
            // Entries are appended only while the matching mode is on. The texture and hit lists
            // line up with Positions index for index only if the mode was on from the first node.
            if (TexturingMode) {
                _mesh.TextureCoordinates.Add(_ColorValuePoint);
            }
            if (HittingMode) {
                HitValuesList.Add(_HitValue);
            }
            if (HittingMode2) {
                HitValuesList2.Add(_HitValue2);
            }
                
            return _mesh.Positions.Count - 1;
        }
        public int AddNode(double x, double y, double z)
        {
            return AddNode(new Point3D(x, y, z));
        }

        public void AddNodesPackExperimental(double[] nodes_pack)
        {
            // Reads groups of four numbers: x, y, z and a colour value. For example, 8 numbers add
            // two nodes, with colour values taken from positions 3 and 7. A length not divisible
            // by 4 throws IndexOutOfRangeException on the last partial group, after the earlier
            // nodes were added. The hit lists are not extended here.
            NeedRefresh = true;
            TexturingMode = true;
            // Point is a struct, so each Add stores a copy and reusing the variable does not alter
            // earlier entries.
            Point newColorValuePoint = new Point(0, 0);
            for (int i = 0; i < nodes_pack.Length; i += 4)
            {
                _mesh.Positions.Add(new Point3D(nodes_pack[i], nodes_pack[i + 1], nodes_pack[i + 2]));
                newColorValuePoint.X = nodes_pack[i + 3];
                _mesh.TextureCoordinates.Add(newColorValuePoint);

            }
        }

        public void AddNodesFromArray(double[] nodes_xyz)
        {
            // Reads groups of three coordinates. Each node gets texture X 0 whatever TexturingMode
            // is, which keeps the coordinates aligned for a later AddColorsFromArray that clears
            // them.
            NeedRefresh = true;
            Point newColorPoint = new Point(0, 0);
            for (int i = 0; i < nodes_xyz.Length; i += 3)
            {
                _mesh.Positions.Add(new Point3D(nodes_xyz[i], nodes_xyz[i + 1], nodes_xyz[i + 2]));
                _mesh.TextureCoordinates.Add(newColorPoint);
            } 
        }

        public void AddColorsFromArray(double[] nodes_color_values, bool clear_old_values = true)
        {
            NeedRefresh = true;
            // With clear_old_values, the coordinate list is rebuilt from the array, so one value
            // per node is expected: after adding 100 nodes, pass 100 values. Without it, the
            // values are appended after the existing ones.
            TexturingMode = true;
            Point newColorPoint = new Point(0, 0);
            if (clear_old_values) {
                _mesh.TextureCoordinates.Clear();
            }
            for (int i = 0; i < nodes_color_values.Length; ++i)
            {
                newColorPoint.X = nodes_color_values[i];
                _mesh.TextureCoordinates.Add(newColorPoint);
            } 
        }
        #endregion
        public void RemoveTriangle(int v1, int v2, int v3)
        {
        }

        /// <summary>
        /// Records a triangle, its trust and, unless it is separate, its links to triangles that
        /// share an edge. Separate triangles count as trusted and are never linked, so the
        /// orientation pass neither visits them from neighbours nor flips them.
        /// </summary>
        private void AddTriangleFull(int v1, int v2, int v3, bool isTrusted, bool isSeparate)
        {
            NeedRefresh = true;
            TriangleInfo z = new TriangleInfo(v1, v2, v3);
            if (isTrusted || isSeparate)
            {
                z.SetTrusted();
            }
            else
            {
                // One untrusted triangle is enough to make the next FinalizeConstruction run the
                // orientation pass.
                _hasUntrusted = true;
            }
            if (!isSeparate)
            {
                // Neighbours are looked up before this triangle's own edges are inserted, so it
                // never finds itself.
                var nn = _edges.GetNeighbours(z);
                foreach (TriangleKey tk in nn)
                {
                    //based on that the edge possesses at maximum 2 triangles, 
                    // after that - insert symmetric connection
                    TriangleInfo n = _trs[tk];
                    z.AddNeigh(n.key);
                    n.AddNeigh(z.key);
                }
                _edges.InsertTriangle(z);
            }
            // Every triangle, linked or separate, goes into the table that FinalizeConstruction
            // turns into TriangleIndices.
            _trs.Add(z.key, z);
        }

        #region Triangles & Rings
        /// <summary>
        /// Adds simple triangle by 3 points
        /// </summary>
        public void AddTriangleSeparate(Point3D A, Point3D B, Point3D C)
        {
            // Three fresh nodes are added, so the triangle shares no vertex with others, and its
            // vertex order is kept as given.
            int Aind = AddNode(A);
            int Bind = AddNode(B);
            int Cind = AddNode(C);
            AddTriangleFull(Aind, Bind, Cind, true, true);
        }

        public void AddTriangleSeparate(double xA, double yA, double zA, double xB, double yB, double zB, double xC, double yC, double zC)
        {
            int Aind = AddNode(xA, yA, zA);
            int Bind = AddNode(xB, yB, zB);
            int Cind = AddNode(xC, yC, zC);
            AddTriangleFull(Aind, Bind, Cind, true, true);
        }

        /// <summary>
        /// Adds simple triangle by 3 indices of points
        /// </summary>
        public void AddTriangle(int v1, int v2, int v3)
        {
            // Untrusted: FinalizeConstruction may swap two of its vertices so that it faces the
            // same way as a linked neighbour.
            AddTriangleFull(v1, v2, v3, false, false);
        }

        public void AddTriangleTrusted(int v1, int v2, int v3)
        {
            // The vertex order is kept. If a checked neighbour disagrees with it,
            // FinalizeConstruction throws OrientationException instead of flipping it.
            AddTriangleFull(v1, v2, v3, true, false);
        }

        private void FinalizeConstruction()
        {

            // Turns the triangle table into the mesh's TriangleIndices. When some triangle is
            // untrusted, it first makes linked triangles face consistently. Refresh calls it when
            // finalize_geometry_construction is true.
            Logger.Info("FinalizeConstruction for {0} started... ##start", Name);
            if (_hasUntrusted) // check orientation & recalculate normals
            {
                // Each pass picks an unchecked seed, preferring trusted ones, and spreads
                // breadth-first over neighbour links. One connected group is covered per pass,
                // until every triangle is checked.
                bool all_done = false;
                TriangleInfo f;

                Queue<TriangleKey> tris = new Queue<TriangleKey>();

                while (!all_done)
                {
                    // Starting from a trusted triangle means its facing sets the facing of its
                    // whole group. Only groups with no unchecked trusted member start from an
                    // arbitrary untrusted triangle.
                    f = _trs.FirstOrDefault(trPair => trPair.Value.isTrusted && !trPair.Value.isChecked).Value;
                    if (f == null)
                    {
                        f = _trs.FirstOrDefault(trPair => !trPair.Value.isChecked).Value;
                    }
                    if (f == null)
                    {
                        all_done = true;
                    }
                    else
                    {
                        tris.Clear();
                        tris.Enqueue(f.key);
                        // isChecked is never cleared. On a later run, triangles checked earlier
                        // are neither used as seeds nor visited again, and only triangles added
                        // since then are examined.
                        f.isChecked = true;
                        while (tris.Count > 0)
                        {
                            var k1 = tris.Dequeue();
                            f = _trs[k1];
                            // Normal follows the current vertex order, so a triangle already
                            // reoriented yields its flipped normal.
                            var n1 = Normal(f);
                            
                            foreach (var k2 in f.neighs)
                            {
                                TriangleInfo ch = _trs[k2];
                                if (ch.isChecked)
                                {
                                    continue;
                                }

                                Vector3D v2 = Normal(ch);
                                // A neighbour whose normal lies within 90 degrees of the current
                                // one is accepted unchanged. A zero dot product, as with
                                // perpendicular faces, also counts as agreeing.
                                if (Vector3D.DotProduct(n1, v2) >= 0)
                                {
                                    ch.isChecked = true;
                                    tris.Enqueue(k2);
                                    continue;
                                }
                                // A trusted neighbour facing the other way cannot be flipped, so
                                // construction stops with OrientationException.
                                if (ch.isTrusted)
                                {
                                    throw new OrientationException();
                                }
                                // Swapping two indices reverses the winding and therefore the
                                // normal.
                                ch.Reorient();
                                ch.isChecked = true;
                                tris.Enqueue(k2);
                            }
                        }
                    }
                }
            }

            // Indices are emitted in key order of the sorted table, not in insertion order. Each
            // triangle contributes its inds, possibly reoriented, three per triangle.
            List<Int32> ints = new List<int>();
            foreach (var z in _trs)
            {
                ints.AddRange(z.Value.inds);
            }
            // A new collection replaces the old one, so earlier indices are fully superseded.
            this._mesh.TriangleIndices = new Int32Collection(ints);

            Logger.Info("FinalizeConstruction for {0} finished. Vertices={1}. Tris={2}. ##done", Name, _mesh.Positions.Count, _mesh.TriangleIndices.Count / 3);
        }

        private Vector3D Normal(TriangleInfo tr)
        {
            // Takes the cross product of the two edges from vertex 0 and normalises it. For
            // example, vertices (0,0,0), (1,0,0), (0,1,0) give (0,0,1), so counterclockwise order
            // seen from a side makes the normal point toward that side.
            var v1 = (Vector3D)(_mesh.Positions[tr.inds[1]] - _mesh.Positions[tr.inds[0]]);
            var v2 = (Vector3D)(_mesh.Positions[tr.inds[2]] - _mesh.Positions[tr.inds[0]]);
            Vector3D v3 = Vector3D.CrossProduct(v1, v2);
            v3.Normalize();
            return v3;
        }
        #endregion
        #region Shapes adding

        public void AddSphere(Point3D c, double r, int meridians = 24, int parallels = 12)
        {
            AddSphere(c.X, c.Y, c.Z, r, meridians, parallels);
        }
        /// <summary>
        /// Builds a UV sphere: two pole nodes plus `parallels` rings of `meridians` nodes each,
        /// then fans at the poles and two triangles per quad between rings. The defaults 24 and 12
        /// give 290 nodes and 24 + 24 + 2·24·11 = 576 trusted triangles.
        /// </summary>
        public void AddSphere(double x, double y, double z, double r, int meridians = 24, int parallels = 12)
        {
            // The extra column at index meridians repeats column 0, so the last quad of each ring
            // wraps to the first node without modulo arithmetic.
            int[,] ids = new int[meridians + 1, parallels];
            double a, p, cp, sp;
            int i, j;

            int top = AddNode(x, y, z + r);
            int bottom = AddNode(x, y, z - r);

            for (j = 0; j < parallels; ++j)
            {
                // The polar angle stays strictly between the poles. With 12 parallels, p =
                // (j+1)·π/13, so the rings run from π/13 to 12π/13 and never coincide with the
                // pole nodes.
                p = (j + 1) * Math.PI / (parallels + 1);
                for (i = 0; i < meridians; ++i)
                {
                    a = i * 2 * Math.PI / meridians;
                    cp = r * Math.Sin(p) * Math.Cos(a);
                    sp = r * Math.Sin(p) * Math.Sin(a);
                    ids[i, j] = AddNode(x + cp, y + sp, z + r * Math.Cos(p));
                }
                ids[meridians, j] = ids[0, j];
            }
            for (i = 0; i < meridians; ++i)
            {
                // The bottom fan below lists the ring in reverse order compared with this top fan.
                // Since the bottom cap mirrors the top, both caps then wind the same way seen from
                // outside.
                AddTriangleTrusted(top, ids[i, 0], ids[i + 1, 0]);
            }
            for (i = 0; i < meridians; ++i)
            {
                AddTriangleTrusted(bottom, ids[i + 1, parallels - 1], ids[i, parallels - 1]);
            }
            for (j = 0; j < parallels - 1; ++j)
            {
                for (i = 0; i < meridians; ++i)
                {
                    // Each quad between rings j and j+1 is split into two triangles that share the
                    // diagonal from ids[i, j+1] to ids[i+1, j].
                    AddTriangleTrusted(ids[i, j], ids[i, j + 1], ids[i + 1, j]);
                    AddTriangleTrusted(ids[i, j + 1], ids[i + 1, j + 1], ids[i + 1, j]);
                }
            }
        }

        public void AddPoint(Point3D p, double thickness = 0.01)
        {
            // A point is drawn as a coarse sphere of radius thickness with 6 meridians and 3
            // parallels: 20 nodes and 36 triangles.
            AddSphere(p, thickness, 6, 3);
        }
        public void AddPoint(double x, double y, double z, double thickness = 0.01)
        {
            AddSphere(x, y, z, thickness, 6, 3);
        }

        /// <summary>
        /// Produces the unit axis v1 from p1 to p2 and two unit vectors at right angles to it and
        /// to each other, which span the circles of cones and cylinders. For example, v1 = (0,0,1)
        /// gives v2 = (0,-1,0) and v3 = (1,0,0).
        /// </summary>
        private void BuildBasis(Point3D p1, Point3D p2, out Vector3D v1, out Vector3D v2, out Vector3D v3)
        {
            v1 = p2 - p1;
            v1.Normalize();
            // The test on X picks a perpendicular that cannot vanish. When X is 0, (0,-Z,Y) is
            // non-zero because v1 has unit length. Otherwise (-Y,X,0) has the non-zero X as a
            // component.
            if (v1.X == 0)
            {
                v2 = new Vector3D(0, -v1.Z, v1.Y);
            }
            else
            {
                v2 = new Vector3D(-v1.Y, v1.X, 0);
            }
            v2.Normalize();
            v3 = Vector3D.CrossProduct(v1, v2);
        }

        /// <summary>
        /// Builds the side between a circle of radius r1 around p1 and a circle of radius r2 around
        /// p2 as trusted triangles. Both circles lie in planes spanned by v2 and v3. Optional caps
        /// are separate triangles with their own nodes.
        /// </summary>
        public void AddTruncCone(Point3D p1, double r1, Point3D p2, double r2, bool addBases = false, int meridians = 20)
        {
            Vector3D v1, v2, v3;
            BuildBasis(p1, p2, out v1, out v2, out v3);
            // As in AddSphere, column meridians repeats column 0, so quad i always joins i and
            // i+1.
            int[,] ids = new int[meridians + 1, 2];
            Point3D[,] circPoints = new Point3D[meridians + 1, 2];

            //Add COnus
            int i;
            for (i = 0; i < meridians; ++i)
            {
                double ang = i * 2 * Math.PI / meridians;
                double sx1 = r1 * Math.Cos(ang), sy1 = r1 * Math.Sin(ang);
                double sx2 = r2 * Math.Cos(ang), sy2 = r2 * Math.Sin(ang);
                circPoints[i, 0] = p1 + sx1 * v2 + sy1 * v3;
                circPoints[i, 1] = p2 + sx2 * v2 + sy2 * v3;
                // Nodes are added even for radius 0. A cone's tip is therefore `meridians`
                // coincident nodes at p1, and side triangles with two vertices there have zero
                // area.
                ids[i, 0] = AddNode(circPoints[i, 0]);
                ids[i, 1] = AddNode(circPoints[i, 1]);
            }
            circPoints[meridians, 0] = circPoints[0, 0];
            circPoints[meridians, 1] = circPoints[0, 1];
            ids[meridians, 0] = ids[0, 0];
            ids[meridians, 1] = ids[0, 1];

            for (i = 0; i < meridians; ++i)
            {
                AddTriangleTrusted(ids[i, 0], ids[i + 1, 0], ids[i, 1]);
                AddTriangleTrusted(ids[i + 1, 1], ids[i, 1], ids[i + 1, 0]);
            }
            // Each cap is tested on its own radius, so a cone with addBases gets only its wide
            // base. Cap triangles go through AddTriangleSeparate and share no nodes with the side.
            if (addBases)
            {
                if (r1 > 0)
                {
                    for (i = 0; i < meridians; ++i)
                    {
                        // The two caps list their ring points in opposite orders, so they face
                        // opposite ways along the axis.
                        AddTriangleSeparate(p1, circPoints[i + 1, 0], circPoints[i, 0]);
                    }
                }
                if (r2 > 0)
                {
                    for (i = 0; i < meridians; ++i)
                    {
                        AddTriangleSeparate(p2, circPoints[i, 1], circPoints[i + 1, 1]);
                    }
                }
            }
        }

        public void AddCone(Point3D p1, Point3D p2, double r2, bool addBase = false, int meridians = 20)
        {
            // A cone is a truncated cone with radius 0 at p1, so the tip is at p1.
            AddTruncCone(p1, 0, p2, r2, addBase, meridians);
        }

        public void AddArrow(Point3D p1, Point3D p2, double r, double r2 = -1, double dolya = -1, bool addBase = false, int meridians = 20)
        {
            // The head radius defaults to twice the shaft radius.
            if (r2 < 0)
            {
                r2 = r * 2;
            }
            if (dolya < 0)
            {
                // The shaft fraction defaults to (√5 − 1)/2, about 0.618 of the way from p1 to p2.
                dolya = (Math.Sqrt(5) - 1) / 2;
            }
            Vector3D v = p2 - p1;
            // The shaft is a cylinder from p1 to the split point. The head is a cone with its tip
            // at p2 and base radius r2 at the split point. For example, p1 = (0,0,0) and p2 =
            // (0,0,1) with the defaults split at z ≈ 0.618.
            AddCylinder(p1, p1 + dolya * v, r, addBase, meridians);
            AddCone(p2, p1 + dolya * v, r2, addBase, meridians);
        }

        public void AddCylinder(Point3D p1, Point3D p2, double r, bool addBases = false, int meridians = 20)
        {
            AddTruncCone(p1, r, p2, r, addBases, meridians);
        }

        public void AddLine(Point3D p1, Point3D p2, double thickness = 0.01, int meridians = 8)
        {
            // A line is an uncapped cylinder, by default with radius 0.01 and 8 sides.
            AddCylinder(p1, p2, thickness, false, meridians);
        }

        public void AddPolyline(IEnumerable<Point3D> p, double thickness = 0.01, bool isClosed = false, int meridians = 8)
        {
            // Adds a segment between each consecutive pair of points. `last` holds the first
            // point, which the closing segment returns to. With points A, B, C and isClosed, the
            // segments are AB, BC and CA.
            var e = p.GetEnumerator();
            e.MoveNext();
            Point3D prev, last, cur = last = e.Current;
            while (e.MoveNext())
            {
                prev = cur;
                cur = e.Current;
                AddLine(prev, cur, thickness, meridians);
            }
            if (isClosed)
            {
                AddLine(cur, last, thickness, meridians);
            }
        }

        /// <summary>
        /// Adding surfece with center and 3 lengths (x, y, z). Only certain faces can be added (flags)
        /// </summary>
        public void AddBox(Point3D center, double xLength, double yLength, double zLength)
        {
            AddBox(center, xLength, yLength, zLength, BoxFaces.All);
        }
        public void AddBox(double cx, double cy, double cz, double xLength, double yLength, double zLength)
        {
            AddBox(new Point3D(cx, cy, cz), xLength, yLength, zLength, BoxFaces.All);
        }
        /// <summary>
        /// Each selected flag adds one quad through AddCubeFace, with its own four nodes. Adjacent
        /// faces share no nodes, so no neighbour links form between them.
        /// </summary>
        public void AddBox(Point3D center, double xLength, double yLength, double zLength, BoxFaces faces)
        {
            //y
            if ((faces & BoxFaces.Front) == BoxFaces.Front)
            {
                AddCubeFace(center, new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), xLength, yLength, zLength);
            }
            //-x
            if ((faces & BoxFaces.Left) == BoxFaces.Left)
            {
                AddCubeFace(center, new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), yLength, xLength, zLength);
            }
            //x
            if ((faces & BoxFaces.Right) == BoxFaces.Right)
            {
                AddCubeFace(center, new Vector3D(1, 0, 0), new Vector3D(0, 0, 1), yLength, xLength, zLength);
            }
            //-y
            if ((faces & BoxFaces.Back) == BoxFaces.Back)
            {
                AddCubeFace(center, new Vector3D(0, -1, 0), new Vector3D(0, 0, 1), xLength, yLength, zLength);
            }
            //z
            if ((faces & BoxFaces.Top) == BoxFaces.Top)
            {
                AddCubeFace(center, new Vector3D(0, 0, 1), new Vector3D(0, -1, 0), zLength, yLength, xLength);
            }
            //-z
            if ((faces & BoxFaces.Bottom) == BoxFaces.Bottom)
            {
                AddCubeFace(center, new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), zLength, yLength, xLength);
            }
        }
        /// <summary>
        /// Add one face of surface
        /// </summary>
        public void AddCubeFace(Point3D center, Vector3D normal, Vector3D up, double dist, double width, double height)
        {
            // normal × up gives the face's sideways axis. For example, normal (0,1,0) and up
            // (0,0,1) give v = (1,0,0).
            var v = Vector3D.CrossProduct(normal, up);
            var u = normal * dist / 2.0;
            up *= height / 2.0;
            v *= width / 2.0;
            // The face is moved half of dist along the normal. Its corners p1 to p4 go around the
            // quad in order, spanning half of height along up and half of width along v.
            var p1 = center + u - up - v;
            var p2 = center + u - up + v;
            var p3 = center + u + up + v;
            var p4 = center + u + up - v;

            // Only the first index is kept: the four nodes are consecutive, so the others are i1+1
            // to i1+3.
            int i1 = AddNode(p1);
            AddNode(p2);
            AddNode(p3);
            AddNode(p4);

            // The two triangles split the quad along the p1–p3 diagonal. Their winding gives a
            // face normal pointing along the normal argument.
            AddTriangleTrusted(i1 + 2, i1 + 1, i1);
            AddTriangleTrusted(i1, i1 + 3, i1 + 2);
        }

        public void AddCube(Point3D pt, double w)
        {
            AddCube(pt.X, pt.Y, pt.Z, w);
        }

        public void AddCube(double x, double y, double z, double w)
        {
            // Passes one corner and the three corners joined to it by an edge, and GenerateP12D
            // fills in the rest. For example, centre (0,0,0) with w 2 gives A = (-1,-1,-1), B =
            // (1,-1,-1), C = (-1,1,-1), D = (-1,-1,1).
            Point3D A = new Point3D(x - w / 2, y - w / 2, z - w / 2);
            Point3D B = new Point3D(x + w / 2, y - w / 2, z - w / 2);
            Point3D C = new Point3D(x - w / 2, y + w / 2, z - w / 2);
            Point3D D = new Point3D(x - w / 2, y - w / 2, z + w / 2);
            GenerateP12D(A, B, C, D);
        }

        /// <summary>
        /// Builds a parallelepiped from corner a and the ends b, c, d of its three edges: 8 shared
        /// nodes and 12 trusted triangles, two per face.
        /// </summary>
        public void GenerateP12D(Point3D a, Point3D b, Point3D c, Point3D d)
        {
            Vector3D ab = b - a,
                     ac = c - a,
                     ad = d - a;
            // A negative triple product means ab, ac, ad are left-handed, so c and d are swapped
            // and the method is called again. Swapping negates the product, so the recursion
            // happens at most once and the fixed winding below always sees a right-handed set.
            if (Vector3D.DotProduct(Vector3D.CrossProduct(ab, ac), ad) < 0)
            {
                GenerateP12D(a, b, d, c);
                return;
            }
            // The remaining corners are e = a+ab+ac, f = a+ab+ad, g = a+ac+ad and h = a+ab+ac+ad.
            Point3D e = b + ac,
                    f = b + ad,
                    g = d + ac,
                    h = f + ac;

            int ia = AddNode(a), ib = AddNode(b), ic = AddNode(c), ie = AddNode(e),
                id = AddNode(d), iff = AddNode(f), ig = AddNode(g), ih = AddNode(h);

            // Triangles come in pairs, one pair per face. First come the three faces through a,
            // then their opposite faces, shifted by ad, ab and ac respectively.
            AddTriangleTrusted(ia, ic, ib);
            AddTriangleTrusted(ib, ic, ie);

            AddTriangleTrusted(ia, ib, id);
            AddTriangleTrusted(ib, iff, id);

            AddTriangleTrusted(ia, id, ig);
            AddTriangleTrusted(ia, ig, ic);

            AddTriangleTrusted(ic, ig, ih);
            AddTriangleTrusted(ic, ih, ie);

            AddTriangleTrusted(id, iff, ig);
            AddTriangleTrusted(iff, ih, ig);

            AddTriangleTrusted(ib, ih, iff);
            AddTriangleTrusted(ib, ie, ih);
        }

        public void AddPlane(Point3D center, double sideLength, double height)
        {
            // Builds a square of side sideLength in the plane z = center.Z. The corners are
            // counterclockwise seen from +z, so Normal gives (0,0,1) for both triangles.
            var p1 = new Point3D(center.X - sideLength * 0.5, center.Y - sideLength * 0.5, center.Z);
            var p2 = new Point3D(center.X + sideLength * 0.5, center.Y - sideLength * 0.5, center.Z);
            var p3 = new Point3D(center.X + sideLength * 0.5, center.Y + sideLength * 0.5, center.Z);
            var p4 = new Point3D(center.X - sideLength * 0.5, center.Y + sideLength * 0.5, center.Z);

            int i = AddNode(p1);
            AddNode(p2);
            AddNode(p3);
            AddNode(p4);

            AddTriangleTrusted(i, (i + 1), (i + 2));
            AddTriangleTrusted(i, (i + 2), (i + 3));
        }

        public void AddPyramid(Point3D center, double sideLength, double height)
        {
            // The square base is laid out as in AddPlane, plus apex p5 at height above the centre.
            // Indices i to i+3 are the base corners and i+4 is the apex.
            var p1 = new Point3D(center.X - sideLength * 0.5, center.Y - sideLength * 0.5, center.Z);
            var p2 = new Point3D(center.X + sideLength * 0.5, center.Y - sideLength * 0.5, center.Z);
            var p3 = new Point3D(center.X + sideLength * 0.5, center.Y + sideLength * 0.5, center.Z);
            var p4 = new Point3D(center.X - sideLength * 0.5, center.Y + sideLength * 0.5, center.Z);
            var p5 = new Point3D(center.X, center.Y, center.Z + height);

            int i = AddNode(p1);
            AddNode(p2);
            AddNode(p3);
            AddNode(p4);
            AddNode(p5);

            AddTriangleTrusted(i, (i + 1), (i + 2)); // base face 1 
            AddTriangleTrusted(i, (i + 2), (i + 3)); // base face 2

            AddTriangleTrusted(i, (i + 1), (i + 4));     // side right
            AddTriangleTrusted((i + 1), (i + 2), (i + 4));     // side near

            AddTriangleTrusted((i + 2), (i + 3), (i + 4));     // side left
            AddTriangleTrusted((i + 3), (i), (i + 4));     // side far
        }
        #endregion
        #region Model Inner Structures
        /// <summary>
        /// The sorted vertex triple that identifies a triangle, so (3,1,2) and (1,2,3) both give
        /// [1,2,3]. Comparers read it element by element.
        /// </summary>
        class TriangleKey : List<int>
        {
            public TriangleKey() : base()
            { }

            public TriangleKey(List<int> newVal)
                : base(newVal)
            {
                this.Sort();
            }

            /// <summary>
            /// This copy constructor keeps the given order and does not sort.
            /// </summary>
            public TriangleKey(TriangleKey newVal)
                : base(newVal)
            { }

        }
        class TriangleKeyComparer : IComparer<TriangleKey>
        {
            public int Compare(TriangleKey k1, TriangleKey k2)
            {
                // Compares the three sorted indices in order by subtraction. For example, [1,2,5]
                // against [1,3,4] gives 2 − 3 = −1 at the second position.
                int v = k1[0] - k2[0];
                if (v != 0)
                {
                    return v;
                }
                v = k1[1] - k2[1];
                if (v != 0)
                {
                    return v;
                }
                return k1[2] - k2[2];

            }
        }
        class TriangleComparer : IComparer<TriangleInfo>
        {
            public int Compare(TriangleInfo t1, TriangleInfo t2)
            {
                return keyComparer.Compare(t1.key, t2.key);
            }
        }


        class TriangleInfo
        {
            /// <summary>
            /// Vertex indices in winding order, which Reorient changes. key holds a sorted copy, so
            /// reorienting leaves the table key unchanged.
            /// </summary>
            public List<int> inds;
            public bool isTrusted { get; set; }
            public bool isChecked { get; set; }
            public TriangleKey key;
            /// <summary>
            /// Keys of triangles linked across shared edges. AddTriangleFull adds each link in both
            /// directions.
            /// </summary>
            public List<TriangleKey> neighs;

            public TriangleInfo()
                : base()
            {
                this.inds = new List<int>();
                this.key = new TriangleKey();
                this.neighs = new List<TriangleKey>();
            }

            public TriangleInfo(int v1, int v2, int v3)
                : this(v1, v2, v3, false)
            { }

            private TriangleInfo(int v1, int v2, int v3, bool isTrusted)
            {
                this.inds = new List<int>();
                this.inds.Add(v1);
                this.inds.Add(v2);
                this.inds.Add(v3);
                // The key is built from a copy of inds, so later swaps in inds do not reach it.
                this.key = new TriangleKey(this.inds);
                this.key.Sort();
                this.neighs = new List<TriangleKey>();
                this.isTrusted = isTrusted;
                this.isChecked = false;
            }

            public void SetTrusted()
            {
                isTrusted = true;
            }

            public void AddNeigh(TriangleKey newN)
            {
                neighs.Add(newN);
            }

            public bool HasEdge(int v1, int v2)
            {
                // Puts the pair in ascending order because the key is sorted. For example, key
                // [2,5,9] has edge (9,2): key[0] is 2 and key[2] is 9.
                if (v1 < v2)
                {
                    return _HasEdge(v1, v2);
                }
                else
                {
                    return _HasEdge(v2, v1);
                }
            }
            /// <summary>
            /// Assume v1 &lt; v2
            /// </summary>
            private bool _HasEdge(int v1, int v2)
            {
                // In a sorted triple, the possible edges with v1 < v2 are (k0,k1), (k0,k2) and
                // (k1,k2), which is what this expression tests.
                bool ans = ((key[0] == v1) && ((key[1] == v2) || (key[2] == v2)) || ((key[1] == v1) && (key[2] == v2)));
                return ans;
            }

            /// <summary>
            /// call is called only on untrusted triangles with reason to revert this triangle's orientation
            /// </summary>
            public void Reorient()
            {
                // Swapping the last two indices reverses the winding; for example [4,7,9] becomes
                // [4,9,7].
                var t = inds[2];
                inds[2] = inds[1];
                inds[1] = t;
            }
        }

        class EdgeKey
        {
            public int v1, v2;
            public EdgeKey()
            {
                v1 = v2 = -1;
            }
            public EdgeKey(int nv1, int nv2)
            {
                SetKey(nv1, nv2);
            }
            /// <summary>
            /// Stores the smaller index first, so (5,2) and (2,5) give the same edge and compare
            /// equal.
            /// </summary>
            public void SetKey(int nv1, int nv2)
            {
                if (nv1 < nv2)
                {
                    v1 = nv1;
                    v2 = nv2;
                }
                else
                {
                    v1 = nv2;
                    v2 = nv1;
                }
            }
        }

        class EdgeComparer : IComparer<EdgeKey>
        {
            public int Compare(EdgeKey k1, EdgeKey k2)
            {
                // Orders edges by first vertex, then by second.
                int v = k1.v1 - k2.v1;
                if (v != 0)
                {
                    return v;
                }
                return k1.v2 - k2.v2;
            }
        }

        /// <summary>
        /// Holds up to two triangles sharing an edge. AddTriangle fills t1 first, then t2, and any
        /// further call overwrites t2.
        /// </summary>
        class EdgeInfo
        {
            public TriangleKey t1;
            public TriangleKey t2;
            public EdgeInfo()
            {
                t1 = t2 = null;
            }

            public EdgeInfo(TriangleKey k)
            {
                t1 = k;
                t2 = null;
            }
            public void AddTriangle(TriangleKey t)
            {
                if (t1 == null)
                {
                    t1 = t;
                }
                else
                {
                    t2 = t;
                }
            }
        }

        class EdgeDictionary : SortedDictionary<EdgeKey, EdgeInfo>
        {
            /// <summary>
            /// Sorted through EdgeComparer, so lookups match on the normalised vertex pair rather
            /// than on EdgeKey object identity.
            /// </summary>
            public EdgeDictionary() : base(edgeComparer) { }

            public List<TriangleKey> GetNeighbours(TriangleInfo t)
            {
                // One probe key can be reused because nothing is inserted, and each edge found
                // adds its first triangle. For a new triangle (1,2,3) and an existing (2,3,4),
                // only edge (2,3) matches, so the result is [[2,3,4]].
                List<TriangleKey> N = new List<TriangleKey>();
                EdgeKey k = new EdgeKey();
                k.SetKey(t.inds[0], t.inds[1]);
                EdgeInfo e;
                if (this.TryGetValue(k, out e))
                {
                    N.Add(e.t1);
                }
                k.SetKey(t.inds[0], t.inds[2]);
                if (this.TryGetValue(k, out e))
                {
                    N.Add(e.t1);
                }
                k.SetKey(t.inds[1], t.inds[2]);
                if (this.TryGetValue(k, out e))
                {
                    N.Add(e.t1);
                }
                return N;
            }

            public void InsertTriangle(TriangleInfo t)
            {
                // Each of the three edges either adds this triangle to its existing entry or gets
                // a new entry with this triangle as t1.
                EdgeKey k = new EdgeKey();
                k.SetKey(t.inds[0], t.inds[1]);
                EdgeInfo e;
                if (this.TryGetValue(k, out e))
                {
                    e.AddTriangle(t.key);
                }
                else
                {
                    this.Add(k, new EdgeInfo(t.key));
                }
                // A key added to the dictionary stays as it is: each edge gets its own.
                k = new EdgeKey(t.inds[0], t.inds[2]);
                if (this.TryGetValue(k, out e))
                {
                    e.AddTriangle(t.key);
                }
                else
                {
                    this.Add(k, new EdgeInfo(t.key));
                }
                k = new EdgeKey(t.inds[1], t.inds[2]);
                if (this.TryGetValue(k, out e))
                {
                    e.AddTriangle(t.key);
                }
                else
                {
                    this.Add(k, new EdgeInfo(t.key));
                }
            }
        }
        #endregion
        #region Misc
        public void ResetTriangles()
        {
            // Clears the triangle bookkeeping and the mesh's indices but keeps nodes, texture
            // coordinates and hit lists, so triangles can be rebuilt over the same nodes.
            // NeedRefresh is not set here.
            _trs.Clear();
            _edges.Clear();
            _hasUntrusted = false;
            if (_mesh != null)
            {
                _mesh.TriangleIndices.Clear();
            }
        }
        /// <summary>
        /// Resets the model geometry and/or UI elements
        /// </summary>
        public void Reset(bool geometry = true, bool ui_elements = false)
        {
            // A geometry reset replaces the mesh and hit lists and turns texturing off.
            // HittingMode, HittingMode2 and absoluteTexturingMode keep their values.
            if (geometry) {
                TexturingMode = false;
                HitValuesList = new List<int>();
                HitValuesList2 = new List<long>();

                _trs.Clear();
                _edges.Clear();
                _hasUntrusted = false;

                // The new mesh reaches the geometry model only at the next Refresh.
                _mesh = new MeshGeometry3D() { Positions = new Point3DCollection(3), TriangleIndices = new Int32Collection(3) };
                
                // If the model has no content, a fresh GeometryModel3D is attached now. Otherwise
                // the positions of the mesh currently in the geometry model are set to null.
                if (Model.Content == null) {
                    _geometryModel = new GeometryModel3D();
                    Model.Content = _geometryModel;
                } else {
                    if (_geometryModel.Geometry != null) {
                        ((MeshGeometry3D)_geometryModel.Geometry).Positions = null;
                    }
                }
            }
            if (ui_elements) {
                _uiElements.Clear();
            }
        }
        /// <summary>
        /// Set range of interpolation for texturing
        /// </summary>
        /// <param name="min">Minimum color value</param>
        /// <param name="max">Maximum color value</param>
        public void SetColorRange(double min, double max)
        {
            // Refresh switches to absolute mapping because of the flag set here. Texture X values
            // between min and max then span the gradient; for example, min 10 and max 20 put a
            // node with ColorValue 15 at the middle. The cast requires the texture brush to be a
            // LinearGradientBrush.
            LinearGradientBrush brush = (LinearGradientBrush)_texMaterial.Brush;
            brush.StartPoint = new Point(min, 0);
            brush.EndPoint = new Point(max, 0);
            absoluteTexturingMode = true;
            Logger.Info("TEXTURING: invoked SetColorRange for model {0}", Title);
        }
        /// <summary>
        /// Show value on the color bar. Used for selection 
        /// </summary>
        /// <param name="value">Value to show</param>
        /// <param name="show">show or not</param>
        public void ShowTemporaryTextureValue(double value, bool show)
        {
            // At most one temporary stop exists: any earlier one is removed first. When show is
            // true, a transparent stop is inserted at offset value, so the gradient blends toward
            // transparency around that value.
            LinearGradientBrush brush = (LinearGradientBrush)_texMaterial.Brush;
            if (mousePaletteSel != null)
            {
                brush.GradientStops.Remove(mousePaletteSel);
                mousePaletteSel = null;
            }
            if (show)
            {
                mousePaletteSel = new GradientStop(Colors.Transparent, value);
                brush.GradientStops.Add(mousePaletteSel);
            }
        }

        public bool RefreshIfNeeded()
        {
            // Returns true when a refresh ran, for example after AddNode or a triangle addition
            // set NeedRefresh. A refresh from here always finalizes geometry.
            if (NeedRefresh)
            {
                Refresh();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Call to refresh model after creating
        /// </summary>
        public void Refresh(bool finalize_geometry_construction = true)
        {
            // Cleared first, so anything added during or after this call flags a new refresh.
            NeedRefresh = false;
            if (finalize_geometry_construction)
            {
                // Finalization rewrites TriangleIndices from the triangle table. Passing false
                // keeps the indices the mesh already holds.
                FinalizeConstruction();
            }
            DiffuseMaterial currentMaterial = TexturingMode ? _texMaterial : _material;

            if (TexturingMode)
            {
                LinearGradientBrush texBrush = (LinearGradientBrush)_texMaterial.Brush;
                // Absolute mode keeps the range from SetColorRange. Otherwise the gradient spans
                // the bounding box of the texture coordinates, so the smallest ColorValue maps to
                // its start and the largest to its end.
                if (absoluteTexturingMode)
                {
                    texBrush.MappingMode = BrushMappingMode.Absolute;
                    Logger.Info("TEXTURING: Installed absolute user-defined mapping mode {0}", Title);
                }
                else
                {
                    texBrush.StartPoint = new Point(0, 0);
                    texBrush.EndPoint = new Point(1, 0);
                    texBrush.MappingMode = BrushMappingMode.RelativeToBoundingBox;
                    Logger.Info("TEXTURING: Installed automatic texture mapping 0-1, model {0}", Title);
                }

                // The blue-to-red default palette is installed only when the gradient has no stops
                // yet.
                if (texBrush.GradientStops.Count == 0)
                {
                    texBrush.GradientStops.Add(new GradientStop(Colors.Blue, 0));
                    texBrush.GradientStops.Add(new GradientStop(Colors.Red, 1));
                }
                // The texture opacity follows the front brush at every refresh.
                texBrush.Opacity = _material.Brush.Opacity;
            }

            // Back faces are left undrawn when the back brush is the shared Brushes.Transparent
            // instance. The comparison is by reference, so any other transparent brush still
            // becomes a back material.
            if (Model.Content == null)
            {
                _geometryModel = new GeometryModel3D(_mesh, currentMaterial)
                {
                    BackMaterial = _backMaterial.Brush == Brushes.Transparent ? null : _backMaterial
                };
                Model.Content = _geometryModel;
            }
            else
            {
                _geometryModel.Geometry = _mesh;
                _geometryModel.Material = currentMaterial;
                if (_backMaterial.Brush == Brushes.Transparent)
                {
                    _geometryModel.BackMaterial = null;
                }
                else
                {
                    if (TexturingMode) // fx: backmaterial in texture mode is the same as frontmaterial
                    {
                        _geometryModel.BackMaterial = _texMaterial;
                    }
                    else
                    {
                        _geometryModel.BackMaterial = _backMaterial;
                    }
                }
            }

            // Outline wraps the current material with an emissive layer in a MaterialGroup. On a
            // later refresh with outline off, the else branch above puts currentMaterial back.
            if (_outline && currentMaterial != null)
            {
                MaterialGroup newMat = new MaterialGroup();
                newMat.Children.Add(currentMaterial);
                var add = new EmissiveMaterial(new SolidColorBrush(new Color() { ScA = 1, ScB = 255, ScR = 0, ScG = 0 }));
                newMat.Children.Add(add);

                _geometryModel.Material = newMat;
            }
        }
        #endregion
        #region Hitting
        public void FireHitTested(int i1, int i2, int i3)
        {
            // Stores the hit triangle's vertex indices and positions. The positions are read from
            // Mesh, so indices outside Positions throw.
            this.HitIndex1 = i1;
            this.HitIndex2 = i2;
            this.HitIndex3 = i3;
            this.HitPoint1 = this.Mesh.Positions[i1];
            this.HitPoint2 = this.Mesh.Positions[i2];
            this.HitPoint3 = this.Mesh.Positions[i3];

            // Hit values are read only for the first vertex, and only if the list reaches that
            // index. For example, hit vertices (12, 13, 14) with 10 recorded values leave HitValue
            // unchanged.
            if ((this.HittingMode) && (HitValuesList.Count > i1)) {
                this.HitValue = this.HitValuesList[i1];
                // Negative values, such as the -1 set in Init, are not logged.
                if (this.HitValue >= 0) {
                    Logger.Info("Model hit value: {0}", HitValue);
                }
            }
            if ((this.HittingMode2) && (HitValuesList2.Count > i1)) {
                this.HitValue2 = this.HitValuesList2[i1];
                if (this.HitValue2 >= 0) {
                    Logger.Info("Model hit value 2: {0}", HitValue2);
                }
            }

            // Subscribers get this model as sender.
            if (_hitTested != null)
            {
                _hitTested(this, new PropertyChangedEventArgs("lala"));
            }
        }
        public event PropertyChangedEventHandler HitTested
        {
            add
            {
                PropertyChangedEventHandler oldEvent, currentHandler, newHandler;
                oldEvent = _hitTested;
                // Lock-free subscribe: the handler is combined onto the current delegate and
                // swapped in with CompareExchange. If another thread changed _hitTested meanwhile, the
                // loop retries with the value it found.
                do
                {
                    currentHandler = oldEvent;
                    newHandler = (PropertyChangedEventHandler)Delegate.Combine(currentHandler, value);
                    oldEvent = System.Threading.Interlocked.CompareExchange(ref _hitTested, newHandler, currentHandler);
                } while (oldEvent != currentHandler);
            }
            remove
            {
                PropertyChangedEventHandler oldEvent, currentHandler, newHandler;
                oldEvent = _hitTested;
                // Same retry loop as add, using Delegate.Remove. Removing a handler that is not
                // subscribed leaves the delegate unchanged.
                do
                {
                    currentHandler = oldEvent;
                    newHandler = (PropertyChangedEventHandler)Delegate.Remove(currentHandler, value);
                    oldEvent = System.Threading.Interlocked.CompareExchange(ref _hitTested, newHandler, currentHandler);
                } while (oldEvent != currentHandler);
            }
        }

        private PropertyChangedEventHandler _hitTested;
        #endregion

        public bool Outline
        {
            get { return _outline; }

            set
            {
                // A change calls a full Refresh, which also finalizes geometry, so toggling
                // Outline rebuilds the triangle indices.
                if (_outline == value)
                {
                    return;
                }
                _outline = value;
                Refresh();
            }
        }
        #region Spheres

        /// <summary>
        /// Adds spheres by the lines read from the storage's list file stream
        /// </summary>
        public void AddSphereList()
        {
            // Reads lines of the form x, y, z[, r[, meridians[, parallels]]] from the shared list
            // stream. It stops at a line containing "end" or at the end of the stream, and adds
            // one sphere for each line with at least three fields.
            Logger.Info("AddSphereList started");
            StreamReader sr;
            try
            {
                sr = new StreamReader(Storage.Instance.ListFileStream);
            }
            catch
            {
                Logger.Info("Failed to create StreamReader from Storage.Instance.ListFileStream");
                return;
            }
            // r, meridians and parallels carry over from the previous line when omitted. For
            // example, "1,2,3,0.5" followed by "4,5,6" draws both spheres with radius 0.5.
            double x, y, z, r = 1;
            int meridians = 12, parallels = 6;
            int ctr = 0;
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                // Any line containing the text stops reading, not only a line that is exactly
                // "end".
                if (line.Contains("end"))
                {
                    break;
                }
                // Fields are separated by commas with optional surrounding whitespace. Parsing
                // uses the invariant culture, so "." is the decimal separator, and a malformed
                // number throws FormatException out of the method.
                string[] parts = Regex.Split(line, @"\s*,\s*");
                if (parts.Length >= 3)
                {
                    x = double.Parse(parts[0], CultureInfo.InvariantCulture);
                    y = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    z = double.Parse(parts[2], CultureInfo.InvariantCulture);
                    if (parts.Length >= 4) r = double.Parse(parts[3], CultureInfo.InvariantCulture);
                    if (parts.Length >= 5) meridians = int.Parse(parts[4], CultureInfo.InvariantCulture);
                    if (parts.Length >= 6) parallels = int.Parse(parts[5], CultureInfo.InvariantCulture);

                    AddSphere(x, y, z, r, meridians, parallels);
                    ++ctr;
                }
            }
            Logger.Info("AddSphereList: Getting position of SR: {0}", sr.GetPosition());
            // The underlying stream is moved to the position GetPosition reports for the reader.
            // The next reader of ListFileStream then continues from there rather than from
            // wherever the reader's buffering left the stream.
            Storage.Instance.ListFileStream.Seek(sr.GetPosition(), SeekOrigin.Begin);
            Logger.Info("AddSphereList finished, added {0} items", ctr);
        }
        #endregion

        #region Unscalable

        /// <summary>
        /// gets/sets vector that should NOT be rescaled when user zooms model in/out
        /// </summary>
        public Vector3D Unscalable
        {
            get
            {
                return _unscalable;
            }
            set
            {
                // Subscription follows transitions. Going from zero to non-zero subscribes once
                // and applies the current camera scale right away; going from non-zero to zero
                // unsubscribes and returns to scale 1. Changes between non-zero vectors keep the single subscription.
                if (_unscalable == new Vector3D() && value != new Vector3D()) // начало unscalable
                {
                    Storage.Instance.SelectedCameraScaleChanged += ScaleChanged;
                    _unscalable = value;
                    ICameraWithMetaData cm = Storage.Instance.SelectedCamera;
                    if (cm != null)
                    {
                        ScaleChanged(cm.Scale);
                    }
                }
                if (_unscalable != new Vector3D() && value == new Vector3D()) // конец unscalable
                {
                    Storage.Instance.SelectedCameraScaleChanged -= ScaleChanged;
                    ScaleTransform.ScaleX = ScaleTransform.ScaleY = ScaleTransform.ScaleZ = 1;
                }
                // A change between two non-zero vectors takes effect only at the next camera scale
                // event, because ScaleChanged is not called here.
                _unscalable = value;
            }
        }

        void ScaleChanged(Vector3D vector)
        {
            // Axes whose Unscalable component is within 0.001 of zero keep scale 1, and the other
            // axes take the camera's scale. For example, Unscalable (1,0,0) with camera scale
            // (2,3,4) gives (2,1,1).
            ScaleTransform.ScaleX = Math.Abs(_unscalable.X - 0) < 0.001 ? 1.0 : vector.X;
            ScaleTransform.ScaleY = Math.Abs(_unscalable.Y - 0) < 0.001 ? 1.0 : vector.Y;
            ScaleTransform.ScaleZ = Math.Abs(_unscalable.Z - 0) < 0.001 ? 1.0 : vector.Z;
            // Listeners receive the camera's vector, not the scale actually applied.
            if (OnScaleChanged != null) {
                OnScaleChanged(vector);
            }
        }
        #endregion
        public event ScaleChanged OnScaleChanged;

        /// <summary>
        /// Thrown by FinalizeConstruction when a trusted triangle faces against an already-checked
        /// neighbour. Refresh lets it propagate.
        /// </summary>
        public class OrientationException : Exception
        { }

        #region Shapes (excessive)

        /// <summary>
        /// Flags for surface adding
        /// </summary>
        public enum BoxFaces
        {
            /// <summary>
            /// Bit flags; All is the OR of all six values, 1+2+4+8+16+32 = 63, and AddBox tests
            /// each bit separately.
            /// </summary>
            Top = 1,
            Bottom = 2,
            Left = 4,
            Right = 8,
            Front = 16,
            Back = 32,
            All = 63
        }
        #endregion
        #region Storage
        public IStorage GetStorage()
        {
            return Storage.Instance;
        }
        /// <summary>
        /// Gets storage, implements IModel3DWithMetaData
        /// </summary>
        public IStorage GetScene()
        {
            // Returns the same object as GetStorage.
            return Storage.Instance;
        }

        /// <summary>
        /// Writes the base data first, then the outline flag and, when a mesh exists, opacity, both
        /// colours as SerializableColor, positions and triangle indices. Texture coordinates, hit
        /// lists, position and scale are not written here.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue("mo", _outline);
            // Tells the reading constructor whether the mesh entries follow.
            info.AddValue("mme", _mesh != null);
            if (_mesh != null) {
                info.AddValue("mop", Opacity);
                info.AddValue("mc", (SerializableColor)Color.Color);
                info.AddValue("mbc", (SerializableColor)BackColor.Color);
                info.AddValue("mmp", _mesh.Positions.ToList());
                // These are the indices last written by FinalizeConstruction, so triangles added
                // since the last finalizing Refresh are not included.
                info.AddValue("mmti", _mesh.TriangleIndices.ToList());
            }
        }
        #endregion
    }
}
