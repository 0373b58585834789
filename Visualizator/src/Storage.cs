/*
 * Holds one shared scene store, reached through Instance, that keeps the models, cameras, lights,
 * timers and motions the GUI shows, along with the group tree that places models and a compressed
 * disk cache. Objects go into observable collections, and the ListUpdated handler mirrors each
 * change into per-kind name dictionaries, which is how lookups by name find them. The Add and
 * Remove methods apply the chosen "if exists" mode, change the collections and record history
 * items so the action can be undone. ResetAndInit rebuilds the default scene, SaveState and
 * LoadState round-trip only the cameras, lights and selected camera index, and the scene transform
 * methods pair a start and an end call so that one history item covers each change. Init has to
 * run before objects are added, because the name dictionaries are filled only by the collection
 * change handlers it attaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Visualizator.History;
using Visualizator.Models;
using Contracts;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Visualizator
{
    /// <summary>
    /// Класс для управления данными.
    /// <para>Помимо всего прочего является наблюдателем для всех свойств обновления. Он следит за изменениями в объектах, формируя при этом события для обозревателя в GUI</para>
    /// Если возникнут проблемы с производительностью - проверить этот класс в первую очередь, на тот момент я мог забыть обновить ключи hash, добавить его в следующие коллекции
    /// </summary>
    [Serializable, System.Runtime.InteropServices.ComVisible(true), System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class Storage : Contracts.IStorage, Contracts.ICameraTransformationController, ISerializable
    {
        /// <summary>
        /// Директория для кэша
        /// </summary>
        private const string DirectoryName = "Cache";

        /// <summary>
        /// Дерево моделей
        /// </summary>
        public ModelGroup ModelTree;

        /// <summary>
        /// Делегат, вызываемый когда on scene change
        /// </summary>
        public NotifyCollectionChangedEventHandler OnSceneChange;

        /// <summary>
        /// Делегат, вызываемый when selected camera change
        /// </summary>
        public Contracts.SelectedCameraChangeHandler OnSelectedCameraChange;

        /// <summary>
        /// Делегат, вызываемый when app state change
        /// </summary>
        public AppStateChangeHandler OnStateChange;

        /// <summary>
        /// Делегат, вызываемый when app state change
        /// </summary>
        public AppStateChangeHandler BeforeLoadData;

        /// <summary>
        /// Делегат, вызываемый on load data
        /// </summary>
        public DataLoadHandler OnLoadData;

        /// <summary>
        /// Делегат, срабатывает,  когда объект модели дерева изменился
        /// </summary>
        public ModelTreeObjectChanged OnModelTreeObjectChanged;

        /// <summary>
        /// Backing field for SelectedCamera. Change it only through the property, so that handlers,
        /// history and the scale subscription stay in step.
        /// </summary>
        private ICameraWithMetaData _selectedCamera;

        /// <summary>
        /// Текущая выбранная камера
        /// </summary>
        public ICameraWithMetaData SelectedCamera
        {
            get
            {
                return _selectedCamera;
            }
            set
            {
                // The handler runs before the field changes, with the outgoing camera first and
                // the incoming camera second, so it can still read the old selection.
                if (OnSelectedCameraChange != null)
                {
                    OnSelectedCameraChange(_selectedCamera, value);
                }

                // The handler is removed even when the same camera is assigned again, so the
                // subscription added below never doubles and an event fires only once.
                if (_selectedCamera != null)
                {
                    _selectedCamera.OnScaleChanged -= ScaleChanged;
                }

                // A history entry is written only for a real switch away from an existing camera.
                // Assigning the current camera again records nothing, and this step reads
                // value.Name.
                if (_selectedCamera != null && _selectedCamera != value)
                {
                    HistoryManager.Instance.Add(new CameraChangedHistoryItem(_selectedCamera.Name, value.Name));
                }

                _selectedCamera = value;
                // The chosen camera also becomes the selected object in the property view.
                SelectedObject = _selectedCamera;
                
                if (_selectedCamera != null)
                {
                    _selectedCamera.OnScaleChanged += ScaleChanged;
                    // Raising the current scale straight away lets listeners match the new camera.
                    // ZoomScene relies on this when it assigns SelectedCamera to itself.
                    ScaleChanged(_selectedCamera.Scale);
                }
            }
        }

        /// <summary>
        /// Текущий выбранный объект
        /// </summary>
        public IObjectWithMetaData SelectedObject;

        /// <summary>
        /// Список источников света
        /// </summary>
        private List<ILightWithMetaData> _dsLights;

        /// <summary>
        /// Список камер
        /// </summary>
        private List<ICameraWithMetaData> _dsCameras;

        /// <summary>
        /// Выбранная камера
        /// </summary>
        private int _dsSelectedCamera;

        /// <summary>
        /// Passes scale changes from the selected camera on to SelectedCameraScaleChanged. The
        /// handler is copied to a local first, so an unsubscribe between the check and the call
        /// cannot leave a null.
        /// </summary>
        private void ScaleChanged(Vector3D scale)
        {
            var handler = SelectedCameraScaleChanged;
            if (handler != null)
            {
                handler(scale);
            }
        }

        /// <summary>
        /// Transformation item that is open between OnStartSceneTransformation and
        /// OnEndSceneTransformation. OnZoomModel reads its OldScaleVector, so a zoom depends on a
        /// start call having set it.
        /// </summary>
        [NonSerialized]
        private SceneTransformationHistoryItem sceneTransformationHistoryItem;

        /// <summary>
        /// Хранилище моделей
        /// </summary>
        private Dictionary<string, IModel3DWithMetaData> _modelNameHash = new Dictionary<string, IModel3DWithMetaData>();

        /// <summary>
        /// Хранилище камер
        /// </summary>
        private Dictionary<string, ICameraWithMetaData> _cameraNameHash = new Dictionary<string, ICameraWithMetaData>();

        /// <summary>
        /// Хранилище источников освещения
        /// </summary>
        private Dictionary<string, ILightWithMetaData> _lightNameHash = new Dictionary<string, ILightWithMetaData>();

        /// <summary>
        /// Хранилище таймеров
        /// </summary>
        private Dictionary<string, ITimerWithMetaData> _timerNameHash = new Dictionary<string, ITimerWithMetaData>();

        /// <summary>
        /// Список моделей
        /// </summary>
        public readonly ObservableCollection<IModel3DWithMetaData> Models = new ObservableCollection<IModel3DWithMetaData>();

        /// <summary>
        /// Список камер
        /// </summary>
        public readonly ObservableCollection<ICameraWithMetaData> Cameras = new ObservableCollection<ICameraWithMetaData>();

        /// <summary>
        /// Список источников освещения
        /// </summary>
        public readonly ObservableCollection<ILightWithMetaData> Lights = new ObservableCollection<ILightWithMetaData>();

        /// <summary>
        /// Список таймеров
        /// </summary>
        public readonly ObservableCollection<ITimerWithMetaData> Timers = new ObservableCollection<ITimerWithMetaData>();

        /// <summary>
        /// Motion list. Init attaches the scene change callback to it but not ListUpdated, so
        /// motions are not indexed by name.
        /// </summary>
        public Motions Motions = new Motions();

        /// <summary>
        /// Protected, so the only instance comes from StorageCreator. The motion list gets a back
        /// reference to this store before anything else uses it.
        /// </summary>
        protected Storage()
        {
            Motions.storage = this;
            // ModelTree is still null at this point, so the root group "<root>" is created with no
            // parent.
            ModelTree = new ModelGroup("<root>", ModelTree);
        }

        /// <summary>
        /// Reads the static property of the nested creator class. The CLR runs its static
        /// constructor once, on first access, and that builds the shared instance.
        /// </summary>
        public static Storage Instance
        {
            get
            {
                return StorageCreator.Instance;
            }
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        public void Init(NotifyCollectionChangedEventHandler onChange, AppStateChangeHandler onStateChange, DataLoadHandler onLoadData)
        {
            
            // Ensures the cache folder exists before InvalidateOldCacheFiles lists its files.
            if (!File.Exists(DirectoryName))
            {
                Directory.CreateDirectory(DirectoryName);
            }
            InvalidateOldCacheFiles();
            // The GUI callback sees every change to models, cameras, lights, timers and motions as
            // a collection event.
            Models.CollectionChanged += onChange;
            Cameras.CollectionChanged += onChange;
            Lights.CollectionChanged += onChange;
            Timers.CollectionChanged += onChange;
            Motions.CollectionChanged += onChange;
            // These handlers keep the name dictionaries in step. If Init ran twice, ListUpdated
            // would be attached twice, and the second Dictionary.Add for the same name would
            // throw.
            Models.CollectionChanged += ListUpdated;
            Lights.CollectionChanged += ListUpdated;
            Cameras.CollectionChanged += ListUpdated;
            Timers.CollectionChanged += ListUpdated;
            OnSceneChange = onChange;
            OnStateChange = onStateChange;
            OnLoadData = onLoadData;
            // No list file stream is open after initialisation.
            ListFileStream = null;
        }

        /// <summary>
        /// Wraps the group in a new accessor on each call, and nothing is cached.
        /// </summary>
        public Contracts.IModelPropertyAccessor GetModelGroupPropertyAccessor(Contracts.IModelGroup modelGroup)
        {
            return new ModelGroupPropertyAccessor(modelGroup);
        }

        /// <summary>
        /// Функция изменения статус бара на главном окне программы
        /// </summary>
        /// <param name="stateMessage">Сообщение</param>
        public void SetState(string stateMessage)
        {
            // Without a registered handler the message is dropped without any error.
            if (OnStateChange != null)
            {
                OnStateChange(this, stateMessage);
            }
        }

        /// <summary>
        /// Добавление группы
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="parent">Родитель(есть по умолчанию)</param>
        /// <returns></returns>
        public Contracts.IModelGroup AddModelGroup(string name, Contracts.IModelGroup parent = null, Contracts.AddModeIfExists mode = AddModeIfExists.Replace)
        {
            // Searches depth first from parent, or from ModelTree when parent is null, and the
            // start node itself counts when its name matches. Only the first match is considered.
            var groups = GetModelGroupByName(name, parent);
            if (groups.Count > 0)
            {
                var result = groups.First();
                switch (mode)
                {
                    // Replace detaches the old group, and its subtree with it, by clearing its
                    // parent, then carries on to build a fresh group of the same name. Modes not
                    // listed here also fall through and create a new group.
                    case AddModeIfExists.Replace:
                        result.Parent = null;
                        break;
                    case AddModeIfExists.ThrowException:
                        throw new ElementExistException();
                    case AddModeIfExists.ReturnOld:
                        return result;
                }
            }

            // The constructor receives the parent. When no parent is given, the group is attached
            // under the root afterwards.
            var modelGroup = new ModelGroup(name, parent);
            if (parent == null)
            {
                modelGroup.Parent = ModelTree;
            }

            // Recorded so the new group can be undone.
            HistoryManager.Instance.Add(new GroupAddedHistoryItem(modelGroup));
            return modelGroup;
        }

        public Contracts.IModelGroup AddGroup(string name, Contracts.IModelGroup parent = null, Contracts.AddModeIfExists mode = AddModeIfExists.Replace)
        {
            return AddModelGroup(name, parent, mode);
        }

        /// <summary>
        /// Добавление модели в дерево
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="parent">Родитель(есть по умолчанию)</param>
        /// <returns></returns>
        public Contracts.IModel3DHolder AddModel3DHolder(Contracts.IModel3DWithMetaData model, Contracts.IModelGroup parent = null)
        {
            // The holder wraps the model as a tree node. The same model can have several holders
            // in different groups.
            var model3DHolder = new Model3DHolder(model, parent);
            if (parent == null)
            {
                model3DHolder.Parent = ModelTree;
            }
            HistoryManager.Instance.Add(new ModelAddedToGroupHistoryItem(model3DHolder));
            return model3DHolder;
        }

        public Contracts.IModel3DHolder SetModelGroup(Contracts.IModel3DWithMetaData model, Contracts.IModelGroup group)
        {
            return AddModel3DHolder(model, group);
        }

        /// <summary>
        /// Добавление модели
        /// </summary>
        /// <param name="name">Системное имя</param>
        /// <param name="title">Имя, отображающееся в окне</param>
        /// <param name="visible">Видимость(вопрос только кэшированных)</param>
        public Contracts.IModel3DWithMetaData AddModel(string name, string title = null, bool visible = true, Contracts.IModelGroup group = null, Contracts.AddModeIfExists mode = Contracts.AddModeIfExists.ReturnOldCleared)
        {
            // The name lookup works only for models already indexed by ListUpdated.
            var model = GetModelByName(name);
            if (model != null)
            {
                switch (mode)
                {
                    case Contracts.AddModeIfExists.Replace:
                        RemoveModelByName(name);
                        break;
                    case Contracts.AddModeIfExists.ThrowException:
                        throw new ElementExistException();
                    case Contracts.AddModeIfExists.ReturnOld:
                        return model;
                    case Contracts.AddModeIfExists.ReturnOldCleared:
                        // The default mode keeps the same object but clears its geometry and UI
                        // elements, so a script run again fills the existing model instead of
                        // creating a duplicate.
                        model.Reset(geometry: true, ui_elements: true);
                        return model;
                }
            }
            // A null or empty title falls back to the system name, so "pipe" with no title is
            // shown as "pipe".
            model = new Model3DWithMetaData(name, string.IsNullOrEmpty(title) ? name : title, visible);
            Models.Add(model);
            HistoryManager.Instance.Add(new ModelAddedHistoryItem(model));
            // Only the first model added since LoadData cleared this field becomes the auto-select
            // candidate. For example, importing "a" and then "b" leaves "a".
            if (desiredAutoSelectModelName.Length == 0)
            {
                desiredAutoSelectModelName = name;
            }
            // A model with no group is placed directly under the root.
            if (group == null)
            {
                AddModel3DHolder(model);
            } else
            {
                SetModelGroup(model, group);
            }
            return model;
        }

        /// <summary>
        /// Name of the model the tree should select after a load. It is cleared by LoadData and set
        /// by AddModel or MakeSelectedModel.
        /// </summary>
        public string desiredAutoSelectModelName = "";

        /// <summary>
        /// Добавление точечного источника
        /// </summary>
        public ILightWithMetaData AddPointLight(string name, Point3D position, string title = null, bool visible = true, AddModeIfExists mode = AddModeIfExists.Replace)
        {
            // A non-null result means an existing light is returned as is, and nothing new is
            // built.
            var result = ProcessAddLightMode(name, mode);
            if (result != null) return result;

            // All point lights start out white. Only the position comes from the caller.
            var light = new PointLight(Colors.White, position);
            result = new LightWithMetaData(light, name, title, visible);
            return AddLight(result);
        }

        internal ILightWithMetaData AddLight(ILightWithMetaData lightWithMetaData, int idx = -1)
        {
            // A negative index, which is the default, appends. Otherwise the light is inserted at
            // that position, and the index must lie within the list.
            if (idx < 0)
            {
                Lights.Add(lightWithMetaData);
            }
            else
            {
                Lights.Insert(idx, lightWithMetaData);
            }

            HistoryManager.Instance.Add(new LightAddedHistoryItem(lightWithMetaData));
            return lightWithMetaData;
        }

        /// <summary>
        /// Returns null both when no light has the name and when Replace has just removed the old
        /// one, so in either case the caller goes on to create a light. Only Replace,
        /// ThrowException and ReturnOld are handled.
        /// </summary>
        private ILightWithMetaData ProcessAddLightMode(string name, AddModeIfExists mode)
        {
            var result = GetLightByName(name);
            if (result != null)
            {
                switch (mode)
                {
                    case AddModeIfExists.Replace:
                        RemoveLightByName(name);
                        break;
                    case AddModeIfExists.ThrowException:
                        throw new ElementExistException();
                    case AddModeIfExists.ReturnOld:
                        return result;
                }
            }
            // When null comes back, the caller creates the light.
            return null;
        }

        /// <summary>
        /// Добавление направленного источника
        /// </summary>
        public ILightWithMetaData AddDirectionalLight(string name, Vector3D direction, string title, bool visible, AddModeIfExists mode)
        {
            var result = ProcessAddLightMode(name, mode);
            if (result != null) return result;

            // The direction vector comes from the caller and the colour is fixed at white.
            var light = new DirectionalLight(Colors.White, direction);
            result = new LightWithMetaData(light, name, title, visible);
            return AddLight(result);
        }

        /// <summary>
        /// Добавление окружающего освещения
        /// </summary>
        public ILightWithMetaData AddAmbientLight(string name, string title, bool visible, AddModeIfExists mode)
        {

            var result = ProcessAddLightMode(name, mode);
            if (result != null) return result;

            // Ambient light has no position or direction, so only the name and flags vary.
            var light = new AmbientLight(Colors.White);
            result = new LightWithMetaData(light, name, title, visible);
            return AddLight(result);
        }

        /// <summary>
        /// Добавление перспективной камеры
        /// </summary>
        public ICameraWithMetaData AddPerspectiveCamera(string name, Point3D position, Vector3D look, Vector3D up, double fieldOfView,
            string title = null, AddModeIfExists mode = AddModeIfExists.Replace, bool rotationEnabled = true, bool zoomEnabled = true,
            bool moveInPerpendicularPlaneEnabled = true, bool moveInParallelPlaneEnabled = true)
        {
            var result = GetCameraByName(name);
            if (result != null)
            {
                switch (mode)
                {
                    case AddModeIfExists.Replace:
                        RemoveCameraByName(name);
                        break;
                    case AddModeIfExists.ThrowException:
                        throw new ElementExistException();
                    case AddModeIfExists.ReturnOld:
                        return result;
                }
            }

            // A near plane of 0.001 keeps geometry very close to the camera visible.
            var camera = new PerspectiveCamera(position, look, up, fieldOfView) { NearPlaneDistance = 0.001 };
            result = new CameraWithMetaData(camera, name, title, rotationEnabled, zoomEnabled, moveInPerpendicularPlaneEnabled, moveInParallelPlaneEnabled);
            return AddCamera(result);
        }

        /// <summary>
        /// Adding to Cameras indexes the camera by name through ListUpdated before the history item
        /// is written.
        /// </summary>
        internal ICameraWithMetaData AddCamera(ICameraWithMetaData cameraWithMetaData)
        {
            Cameras.Add(cameraWithMetaData);
            HistoryManager.Instance.Add(new CameraAddedHistoryItem(cameraWithMetaData));
            return cameraWithMetaData;
        }

        /// <summary>
        /// Runs the action on the WPF dispatcher. When there is no Application or dispatcher, as in
        /// a headless run, the action is skipped without any error.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            var application = Application.Current;
            if (application == null)
            {
                return;
            }
            var dispatcher = application.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Dispatcher.Invoke is synchronous, so the caller blocks until the action finishes. It
            // runs the action directly when called on the UI thread.
            dispatcher.Invoke(action, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Добавление ортографической камеры
        /// </summary>
        public ICameraWithMetaData AddOrthographicCamera(string name, Point3D position, Vector3D look, Vector3D up, double width, string title = null, AddModeIfExists mode = AddModeIfExists.Replace
            , bool rotationEnabled = true, bool zoomEnabled = true, bool moveInPerpendicularPlaneEnabled = true, bool moveInParallelPlaneEnabled = true)
        {
            var result = GetCameraByName(name);
            if (result != null)
            {
                switch (mode)
                {
                    case AddModeIfExists.Replace:
                        RemoveCameraByName(name);
                        break;
                    case AddModeIfExists.ThrowException:
                        throw new ElementExistException();
                    case AddModeIfExists.ReturnOld:
                        return result;
                }
            }

            // A near plane of negative infinity turns off near clipping for the orthographic view,
            // so geometry behind the camera position still draws.
            var camera = new OrthographicCamera(position, look, up, width) { NearPlaneDistance = Double.NegativeInfinity };
            result = new CameraWithMetaData(camera, name, title, rotationEnabled, zoomEnabled, moveInPerpendicularPlaneEnabled, moveInParallelPlaneEnabled);
            return AddCamera(result);
        }

        /// <summary>
        /// Добавление таймера
        /// </summary>
        public ITimerWithMetaData AddTimer(double tMin, double tMax, double dt, double tReal, string name, string title)
        {
            // Timer names are not checked here. The name dictionary keeps the most recently added
            // timer for a name.
            var timer = new TimerWithMetaData(tMin, tMax, dt, tReal, name, title);
            // The subscription lets TimerStateChanged pause the other timers when this one starts.
            timer.StateChanged += TimerStateChanged;
            Timers.Add(timer);
            return timer;
        }

        /// <summary>
        /// Таймер только один
        /// </summary>
        private void TimerStateChanged(ITimerWithMetaData timer)
        {
            // When a timer starts running, every other timer is paused, so no more than one timer
            // runs at a time. A pause leaves the others as they are.
            if (!timer.IsPaused)
            {
                foreach (var otherTimer in Timers.Where(t => t != timer))
                {
                    otherTimer.Pause();
                }
            }
        }

        /// <summary>
        /// Получение модели по имени
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns></returns>
        public IModel3DWithMetaData GetModelByName(string name)
        {
            // Looks up only the dictionary, so a model added before Init subscribed ListUpdated is
            // not found. An unknown name returns null.
            if (_modelNameHash.ContainsKey(name))
                return _modelNameHash[name];
            return null;
        }

        /// <summary>
        /// Получение камеры по имени
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns></returns>
        public ICameraWithMetaData GetCameraByName(string name)
        {
            if (_cameraNameHash.ContainsKey(name))
                return _cameraNameHash[name];
            return null;
        }

        /// <summary>
        /// Получение лампы по имени
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns></returns>
        public ILightWithMetaData GetLightByName(string name)
        {
            if (_lightNameHash.ContainsKey(name))
                return _lightNameHash[name];
            return null;
        }

        /// <summary>
        /// Получение таймера по имени
        /// </summary>
        /// <param name="name">Имя</param>
        /// <returns></returns>
        public ITimerWithMetaData GetTimerByName(string name)
        {
            if (_timerNameHash.ContainsKey(name))
                return _timerNameHash[name];
            return null;
        }

        /// <summary>
        /// Удаление модели по имени
        /// </summary>
        /// <param name="name">Имя</param>
        public void RemoveModelByName(string name)
        {
            // An unknown name does nothing.
            if (_modelNameHash.ContainsKey(name))
                RemoveModel(_modelNameHash[name]);
        }

        /// <summary>
        /// Удаление камеры по имени
        /// </summary>
        /// <param name="name">Имя</param>
        public void RemoveCameraByName(string name)
        {
            if (_cameraNameHash.ContainsKey(name))
                RemoveCamera(_cameraNameHash[name]);
        }

        /// <summary>
        /// Удаление источника освещения по имени
        /// </summary>
        /// <param name="name">Имя</param>
        public void RemoveLightByName(string name)
        {
            if (_lightNameHash.ContainsKey(name))
                RemoveLight(_lightNameHash[name]);
        }

        /// <summary>
        /// Удаление таймера по имени
        /// </summary>
        /// <param name="name">Имя</param>
        public void RemoveTimerByName(string name)
        {
            if (_timerNameHash.ContainsKey(name))
                RemoveTimer(_timerNameHash[name]);
        }

        /// <summary>
        /// Удаление модели
        /// </summary>
        /// <param name="model">Модель</param>
        public void RemoveModel(IModel3DWithMetaData model)
        {
            // Models.Remove also raises a Remove event, which unsubscribes the property handler.
            // Removing the name here first makes the later removal a no-op.
            _modelNameHash.Remove(model.Name);
            Models.Remove(model);
            HistoryManager.Instance.Add(new ModelRemovedHistoryItem(model));
            // Groups emptied by this removal are kept, so the tree layout survives for a model
            // that is added back under the same group.
            var removeEmptyGroups = false;
            RemoveModelHolders(model, removeEmptyGroups: removeEmptyGroups);
        }

        /// <summary>
        /// Удаление камеры
        /// </summary>
        /// <param name="camera">Камера</param>
        public void RemoveCamera(ICameraWithMetaData camera)
        {
            // When the selected camera is removed, another camera is selected first, so
            // SelectedCamera never points at a removed camera. If no other camera exists, First
            // throws InvalidOperationException.
            if (camera == SelectedCamera)
            {
                SelectedCamera = Cameras.Where(cameraWithMetaData => cameraWithMetaData != camera).First();
            }
            _cameraNameHash.Remove(camera.Name);
            HistoryManager.Instance.Add(new CameraRemovedHistoryItem(camera));
            Cameras.Remove(camera);
        }

        /// <summary>
        /// Удаление источника освещения
        /// </summary>
        /// <param name="light">Источник освещения</param>
        public void RemoveLight(ILightWithMetaData light)
        {
            _lightNameHash.Remove(light.Name);
            HistoryManager.Instance.Add(new LightRemovedHistoryItem(light));
            Lights.Remove(light);
        }

        public void RemoveTimer(ITimerWithMetaData timer)
        {
            // Unlike the other removals, no history item is recorded for timers.
            _timerNameHash.Remove(timer.Name);
            Timers.Remove(timer);
        }

        /// <summary>
        /// Добавление объектов в дерево по имени
        /// </summary>
        /// <param name="name">Имя</param>
        public IList<IModelGroup> GetModelGroupByName(string name, IModelGroup root = null)
        {
            // The search includes the start node and every nested group, depth first, so duplicate
            // names can all be returned.
            if (root == null) root = ModelTree;
            var r = new List<IModelGroup>();
            if (root.Name == name)
            {
                r.Add(root);
            }
            // Model holders are skipped. Only group children are searched further.
            foreach (var child in root.Children.Where(child => child is IModelGroup))
            {
                r.AddRange(GetModelGroupByName(name, child as IModelGroup));
            }
            return r;
        }

        /// <summary>
        /// Collects every holder whose Model is this exact object, compared by reference, anywhere
        /// below root.
        /// </summary>
        public IList<IModel3DHolder> GetModelHolders(IModel3DWithMetaData model3DWithMetaData, IModelGroup root = null)
        {
            if (root == null) root = ModelTree;

            var result = new List<IModel3DHolder>();
            foreach (var node in root.Children)
            {
                if (node is IModel3DHolder)
                {
                    if ((node as IModel3DHolder).Model == model3DWithMetaData)
                    {
                        result.Add(node as IModel3DHolder);
                    }
                }
                else if (node is IModelGroup) 
                {
                    result.AddRange(GetModelHolders(model3DWithMetaData, node as IModelGroup));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one entry per holder, so a model held in two groups appears twice. Models not in
        /// the tree are left out.
        /// </summary>
        public IList<IModel3DWithMetaData> GetAllModels(IModelGroup root = null)
        {
            if (root == null) root = ModelTree;

            var result = new List<IModel3DWithMetaData>();
            foreach (var node in root.Children)
            {
                if (node is IModel3DHolder)
                {
                    result.Add((node as IModel3DHolder).Model);
                }
                else if (node is IModelGroup)
                {
                    result.AddRange(GetAllModels(node as IModelGroup));
                }
            }
            return result;
        }

        /// <summary>
        /// Counts how many models reported a refresh. For example, with three models of which one
        /// needed it, the result is 1.
        /// </summary>
        public int RefreshUpdatedModels()
        {
            int x = 0;
            foreach (var model in Models)
            {
                if (model.RefreshIfNeeded()) x++;
            }
            return x;
        }


        /// <summary>
        /// Returns the first holder in depth-first order whose model has the name, or null when
        /// none matches.
        /// </summary>
        public Contracts.IModel3DHolder GetModelHolderFromTreeByName(string name, Contracts.IModelGroup root = null)
        {
            if (root == null) root = ModelTree;

            foreach (var node in root.Children)
            {
                if (node is IModel3DHolder)
                {
                    if ((node as IModel3DHolder).Model.Name == name)
                    {
                        return (node as Model3DHolder); 
                    } 
                }
                else if (node is IModelGroup)
                {
                    Contracts.IModel3DHolder v = GetModelHolderFromTreeByName(name, node as IModelGroup);
                    if (v != null)
                    {
                        return v;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Удаляет модель из дерева моделей
        /// </summary>
        /// <param name="model">Модель</param>
        public void RemoveModelHolders(IModel3DWithMetaData model, IModelTreeNode root = null, bool removeEmptyGroups = true)
        {
            // Walks the tree from the root by default. A holder of the model detaches itself, and
            // a group recurses into its children.
            if (root == null) root = ModelTree;

            if (root is Model3DHolder) 
            {
                var node = (Model3DHolder)root;
                if (node.Model == model)
                {
                    root.Parent = null; //remove node;
                    return;
                }
            }
            else
            {
                var node = (ModelGroup)root;
                // Iterates over a copy, because clearing a child's parent changes node.Children
                // during the loop.
                foreach (var child in new List<IModelTreeNode>(node.Children))
                {
                    RemoveModelHolders(model, child, removeEmptyGroups);
                }
                // Empty groups are removed when the flag is set, including groups that were
                // already empty before this call.
                if (node.Children.Count == 0)
                {
                    if (removeEmptyGroups)
                    {
                        node.Parent = null;
                    }
                }
            }
        }

        public IEnumerable<Contracts.IUIControlFactory> GetControlFactoryByType(Type type)
        {
            // Matches factories whose controlled type equals the type or is one of its base
            // classes. IsSubclassOf does not match interfaces. The result is materialised with
            // ToList.
            return Importer.Instance.UIControls.Where(delegate(IUIControlFactory uiControl)
                                                          {
                                                              return type.IsSubclassOf(uiControl.ControlledType) ||
                                                                     type == uiControl.ControlledType;
                                                          }).ToList();
        }

        public Contracts.IUIControlFactory GetControlFactoryByName(Type type)
        {
            // Returns the first factory whose control is an instance of the given type, or null
            // when none matches.
            return Importer.Instance.UIControls.FirstOrDefault(uiControl => type.IsInstanceOfType(uiControl.NewControl.Control));
        }

        /// <summary>
        /// Turns a data name into a cache path. A file's modification time and size are mixed into
        /// the key, so the cache entry changes when the file changes.
        /// </summary>
        private static string ComputeDataFileName(string dataName)
        {
            // file name hash
            if (File.Exists(dataName))
            {
                var file = new FileInfo(dataName);
                // For a file name, the key becomes the name followed by the last write time text
                // and the length, for example "a.dat" plus that time plus "1024".
                dataName += file.LastWriteTime + file.Length.ToString();
            }
            else if (dataName.IndexOf("~>") >= 0)
            {
                // For a "path~>key" name, the file stamp is taken from the text before the first
                // "~>". For example, "scene.dat~>mesh" uses "scene.dat", but the whole name stays
                // part of the key.
                var filename = dataName.Remove(dataName.IndexOf("~>"));
                if (File.Exists(filename))
                {
                    var file = new FileInfo(filename);
                    dataName += file.LastWriteTime + file.Length.ToString();
                }
            }

            // The result is the cache folder, then 32 lowercase hex digits of the MD5 of the key,
            // then ".bin.zipped".
            return DirectoryName + "\\" + GetMd5Hash(dataName) + ".bin.zipped";
        }

        /// <summary>
        /// Deletes cache files that have not been accessed for more than 14 days. CacheRead
        /// refreshes the access time, so entries that are read stay.
        /// </summary>
        public void InvalidateOldCacheFiles()
        {
            var dirInfo = new DirectoryInfo(DirectoryName);
            Logger.Info("Checking cache for old files");
            foreach (var filename in dirInfo.GetFiles())
            {
                // The age in days comes out negative. For example, a file last accessed 15 days
                // ago gives -15, which is below -14, so it is deleted. A file at exactly 14 days
                // is kept.
                bool olderThanLimit = ((filename.LastAccessTime - DateTime.Now).TotalDays  < -14);                
                if (olderThanLimit)
                {
                    Logger.Info("** deleted {0}\\{1}", DirectoryName, filename.Name);
                    filename.Delete();
                }
            }
        }

        /// <summary>
        /// Writes the value, binary serialized and deflate compressed, under the name's cache path.
        /// Failures are logged and are not passed on to the caller.
        /// </summary>
        public void CacheWrite(string name, object value)
        {
            var filename = ComputeDataFileName(name);

            Logger.Info("CacheWrite: invoked for name '{0}', computed filename is '{1}'", name, filename);

            BinaryFormatter bf = new BinaryFormatter();
            FileStream fs = null;
            DeflateStream cs = null;

            try
            {
                // FileShare.None keeps other readers and writers out while the file is written.
                fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                cs = new DeflateStream(fs, CompressionMode.Compress);
                
                Logger.Info("CacheWrite: serializing '{0}' ##start", name);
                bf.Serialize(cs, value);
                Logger.Info("CacheWrite: serializing '{0}' ##done", name);

                // Closing the deflate stream flushes the compressed tail and also closes the file
                // stream. Clearing cs stops a second close in the catch block.
                cs.Close();
                cs = null;
            }
            catch (Exception e)
            {
                if (cs != null) 
                    cs.Close();

                // On failure, the partly written file is deleted, so a later CacheRead finds
                // nothing instead of a broken entry.
                File.Delete(filename);

                Logger.Info("FAILED to CacheWrite/CommitRawData: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns the cached object, or null when no file exists for the name or deserialization
        /// fails.
        /// </summary>
        public object CacheRead(string name)
        {
            var filename = ComputeDataFileName(name);

            Logger.Info("CacheRead: invoked for name '{0}', computed filename is '{1}'", name, filename);

            // A missing entry returns null before any stream is opened.
            if (!File.Exists(filename))
                return null;

            FileStream fs = null;
            DeflateStream cs = null;
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None);
                cs = new DeflateStream(fs, CompressionMode.Decompress);

                Logger.Info("CacheRead: de-serializing '{0}' ##start", name);
                // The stored object graph is rebuilt with BinaryFormatter through the
                // decompression stream.
                object ret = bf.Deserialize(cs);
                Logger.Info("CacheRead: de-serializing '{0}' ##done", name);

                cs.Close();
                var fi = new FileInfo(filename);
                // Refreshes the access time, so InvalidateOldCacheFiles keeps entries that are in
                // use.
                fi.LastAccessTime = DateTime.Now;
                return ret;
            }
            catch (Exception e)
            {
                if (cs != null)
                    cs.Close();
                Logger.Info("FAILED to CacheRead: {0}", e.Message);
            }

            return null;
        }

        /// <summary>
        /// Raw data by cache file name: a change to a data file gives its "file~>key" data a new name.
        /// </summary>
        private readonly Dictionary<string, object> _rawData = new Dictionary<string, object>();

        /// <summary>
        /// Stores the object in memory and writes it to the disk cache straight away.
        /// </summary>
        public void AddRawData(string name, object obj)
        {
            _rawData[ComputeDataFileName(name)] = obj;
            CommitRawData(name);
        }

        /// <summary>
        /// Looks in memory first and falls back to the disk cache. A value read from disk is not
        /// stored in memory.
        /// </summary>
        public object GetRawData(string name)
        {
            object obj;
            return _rawData.TryGetValue(ComputeDataFileName(name), out obj) ? obj : CacheRead(name);
        }

        /// <summary>
        /// Writes the raw data to the cache, so it comes back on the next start.
        /// </summary>
        public void CommitRawData(string name)
        {
            // The name must have been added with AddRawData under the same computed key. Otherwise
            // the dictionary lookup throws KeyNotFoundException.
            CacheWrite(name, _rawData[ComputeDataFileName(name)]);
        }

        /// <summary>
        /// Drops both the memory copy and the cache file. File.Delete does nothing when the file is
        /// missing.
        /// </summary>
        public void RemoveRawData(string name)
        {
            var filename = ComputeDataFileName(name);
            _rawData.Remove(filename);
            File.Delete(filename);
        }

        /// <summary>
        /// Resolves a slash-separated path of node names, starting below root or ModelTree. An
        /// empty path throws, because the first character is read.
        /// </summary>
        public Contracts.IModelTreeNode GetNodeByFullPath(string fullPath, Contracts.IModelTreeNode root = null)
        {
            var it = root ?? ModelTree;
            // The root's own path, "/<root>", names the root itself.
            if (it == ModelTree && fullPath == ModelTree.FullPath)
                return it;

            // A leading slash is dropped, so "/g/m" and "g/m" give the same result.
            if (fullPath[0] == '/')
                fullPath = fullPath.Substring(1);

            // Each segment picks the first child with that name. For example, "g/m" finds group g,
            // then child m of g.
            foreach (var name in fullPath.Split("/".ToCharArray()))
            {
                if (it is Contracts.IModelGroup) 
                {
                    // A missing segment ends the search with null.
                    it = (it as Contracts.IModelGroup).Children.Where(child => child.Name == name).FirstOrDefault();
                    if (it == null) { return null; }
                } else {
                    // Reaching a model holder while segments remain also gives null.
                    return null;
                }
            }

            return it;
        }

        /// <summary>
        /// Метод вызывается, когда обновляется какой-либо список
        /// </summary>
        /// <param name="o">Объект, вызвавший изменения</param>
        /// <param name="e">Параметры</param>
        private void ListUpdated(object o, NotifyCollectionChangedEventArgs e)
        {
            // A Reset event from Clear drops every name for that list. Model and light handlers
            // are unsubscribed first, so cleared objects no longer raise scene events.
            if (e.Action == NotifyCollectionChangedAction.Reset) // сбрасываем хэш ключей
            {
                if (o == Models)
                {
                    foreach (var model in _modelNameHash.Values)
                        model.PropertyChanged -= ModelPropertyChanged;

                    _modelNameHash.Clear();
                }
                if (o == Lights)
                {
                    foreach (var light in _lightNameHash.Values)
                        light.PropertyChanged -= LightPropertyChanged;

                    _lightNameHash.Clear();
                }
                if (o == Cameras)
                {
                    _cameraNameHash.Clear();
                }
                if (o == Timers)
                {
                    _timerNameHash.Clear();
                }
            }
            // добавляем новые элементы в хэш
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Every added item is cast to ObjectWithMetaData. Models, lights and cameras use
                // Dictionary.Add, so a second item with an existing name throws ArgumentException.
                foreach (ObjectWithMetaData item in e.NewItems)
                {
                    if (item is Model3DWithMetaData)
                    {
                        // Models and lights are also watched for Visible changes, which are turned
                        // into scene events below.
                        _modelNameHash.Add(item.Name, (Model3DWithMetaData)item);
                        item.PropertyChanged += ModelPropertyChanged;
                    }
                    if (item is LightWithMetaData)
                    {
                        item.PropertyChanged += LightPropertyChanged;
                        _lightNameHash.Add(item.Name, (LightWithMetaData)item);
                    }

                    if (item is CameraWithMetaData)
                    {
                        _cameraNameHash.Add(item.Name, (CameraWithMetaData)item);
                    }

                    // AddTimer does not check names: a script run again finds its latest timer.
                    if (item is TimerWithMetaData)
                    {
                        _timerNameHash[item.Name] = (TimerWithMetaData)item;
                    }
                }
            }
            
            // удаляем элементы из хэша
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Removed items leave their dictionaries. Only the Reset, Add and Remove actions
                // change the dictionaries.
                foreach (ObjectWithMetaData item in e.OldItems)
                {
                    if (item is Model3DWithMetaData)
                    {
                        item.PropertyChanged -= ModelPropertyChanged;
                        _modelNameHash.Remove(item.Name);
                    }

                    if (item is LightWithMetaData)
                    {
                        item.PropertyChanged -= LightPropertyChanged;
                        _lightNameHash.Remove(item.Name);
                    }

                    if (item is CameraWithMetaData)
                    {
                        item.PropertyChanged -= LightPropertyChanged;
                        _cameraNameHash.Remove(item.Name);
                    }

                    if (item is TimerWithMetaData)
                    {
                        _timerNameHash.Remove(item.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Метод вызывается, когда меняются свойства модели
        /// </summary>
        /// <param name="sender">Модель, вызвавшая событие</param>
        /// <param name="propertyChangedEventArgs">Параметры</param>
        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Turns a visibility toggle into a synthetic Add or Remove on the scene callback. The
            // model stays in Models, while the scene shows or hides it. OnSceneChange must have
            // been set by Init.
            if (propertyChangedEventArgs.PropertyName == "Visible")
            {
                var model = (Model3DWithMetaData)sender;
                var index = Models.IndexOf(model);
                // For example, hiding the model at index 2 sends a Remove event for that model at
                // index 2.
                var action = model.Visible ? NotifyCollectionChangedAction.Add : NotifyCollectionChangedAction.Remove;
                var changes = new NotifyCollectionChangedEventArgs(action, model, index);
                OnSceneChange(sender, changes);
            }
        }

        /// <summary>
        /// Метод вызывается, когда меняются свойства источника освещения
        /// </summary>
        /// <param name="sender">Источник освещения, вызвавший событие</param>
        /// <param name="propertyChangedEventArgs">Параметры</param>
        private void LightPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Works the same way as ModelPropertyChanged, but for lights and their index in
            // Lights.
            if (propertyChangedEventArgs.PropertyName == "Visible")
            {
                var light = (LightWithMetaData)sender;
                var index = Lights.IndexOf(light);
                var action = light.Visible ? NotifyCollectionChangedAction.Add : NotifyCollectionChangedAction.Remove;
                var changes = new NotifyCollectionChangedEventArgs(action, light, index);
                OnSceneChange(sender, changes);
            }
        }

        /// <summary>
        /// Получение хэша по строке
        /// </summary>
        /// <param name="input">Строка</param>
        /// <returns></returns>
        public static string GetMd5Hash(string input)
        {
            // The input is encoded with Encoding.Default, so the hash depends on the system code
            // page for non-ASCII names.
            MD5 md5Hash = MD5.Create();
            
            var data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));
            
            var sBuilder = new StringBuilder();
            
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, which gives 32 characters for the
                // 16-byte digest.
                sBuilder.Append(data[i].ToString("x2"));
            }
            
            return sBuilder.ToString();
        }

        public void AddMotion(Motion m)
        {
            Motions.Add(m);
        }

        /// <summary>
        /// Runs the load between two notifications. The after handler gets the path and whether
        /// Importer reported success.
        /// </summary>
        public bool LoadData(string filepath, bool allow_interactive = false, string source_type = "unknown")
        {
            if (BeforeLoadData != null) BeforeLoadData(this, filepath);

            // Cleared so that the first model the import adds becomes the auto-select candidate.
            desiredAutoSelectModelName = "";
            bool result = Importer.Instance.LoadData(filepath, this, allow_interactive, source_type);

            if (OnLoadData != null) OnLoadData(filepath, result);
            return result;
        }

        /// <summary>
        /// Records the name, then asks the engine to select that model in the tree right away.
        /// </summary>
        public void MakeSelectedModel(string name)
        {
            desiredAutoSelectModelName = name;
            MainWindow.TheEngine.SelectModelInTreeByName(desiredAutoSelectModelName);
        }

        public Stream ListFileStream 
        { 
            get; 
            set; 
        }


        public StreamReader FileStreamReader 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Raised through ScaleChanged with the selected camera's scale, on selection and whenever
        /// that camera's scale changes.
        /// </summary>
        public event Contracts.ScaleChanged SelectedCameraScaleChanged;

        /// <summary>
        /// Clears the whole scene and builds the default lights, cameras, axes and motions. History
        /// is made read-only for the duration, so none of this can be undone.
        /// </summary>
        public void ResetAndInit()
        {
           
            // The previous read-only flag is restored at the end rather than set to false, so a
            // caller that was already read-only stays so.
            var temp = HistoryManager.Instance.ReadOnly;
            HistoryManager.Instance.ReadOnly = true;
            // Each Clear raises Reset, which empties the matching name dictionary.
            Models.Clear();
            Lights.Clear();
            Cameras.Clear();
            Timers.Clear();
            // The loop relies on clearing Parent to detach the first child from Children.
            // Otherwise the count would never fall and the loop would not end.
            while (ModelTree.Children.Count > 0)
            {
				ModelTree.Children[0].Parent = null;
            }
            Motions.Clear();

            #region Create default objects

            // Three white point lights placed around the origin, at different corners.
            Lights.Add(new LightWithMetaData(new PointLight(Colors.White, new Point3D(-1, -3, -2)), "Light 0"));
            Lights.Add(new LightWithMetaData(new PointLight(Colors.White, new Point3D(-1, 3, 2)), "Light 1"));
            Lights.Add(new LightWithMetaData(new PointLight(Colors.White, new Point3D(1, 3, -2)), "Light 2"));
            // The main perspective camera stands 8 units out on X, looks back at the origin with Z
            // up, and has a 30 degree field of view. It is selected at the end.
            var perspCamera = new CameraWithMetaData(new PerspectiveCamera(new Point3D(8, 0, 0), new Vector3D(-8, 0, 0), new Vector3D(0, 0, 1), 30) { NearPlaneDistance = 0.001 }, "Main view");
            Cameras.Add(perspCamera);
            // The X, Y and Z cameras look along each axis from 8 units away, and false is passed
            // as the rotation flag.
            Cameras.Add(     new CameraWithMetaData(new PerspectiveCamera(new Point3D(8, 0, 0), new Vector3D(-8, 0, 0), new Vector3D(0, 0, 1), 30) { NearPlaneDistance = 0.001 }, "X", null, false));
            Cameras.Add(     new CameraWithMetaData(new PerspectiveCamera(new Point3D(0, 8, 0), new Vector3D(0, -8, 0), new Vector3D(1, 0, 0), 30) { NearPlaneDistance = 0.001 }, "Y", null, false));
            Cameras.Add(     new CameraWithMetaData(new PerspectiveCamera(new Point3D(0, 0, 8), new Vector3D(0, 0, -8), new Vector3D(0, 1, 0), 30) { NearPlaneDistance = 0.001 }, "Z", null, false));
        
            Axes.AddToScene(this);

            #endregion

            // Motions are reloaded from the configured motion folder.
            Motions.MotionsFromDir(MainWindow.MotionPath);

            // Selecting the main camera fires the selection handlers and pushes its scale to
            // listeners.
            SelectedCamera = perspCamera;
            HistoryManager.Instance.ReadOnly = temp;
           
        }

        /// <summary>
        /// Serializes only what GetObjectData writes: lights, cameras and the selected camera
        /// index.
        /// </summary>
        public void SaveState(Stream stream)
        {
            // Sends the current camera as both old and new before serializing. This handler must
            // be set, because it is called without a check.
            OnSelectedCameraChange(SelectedCamera, SelectedCamera);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(stream, this);
        }

        /// <summary>
        /// Deserializes a carrier Storage and copies its cameras and lights into this instance. Any
        /// exception is logged and gives false, even when the lists were already replaced.
        /// </summary>
        public bool LoadState(Stream stream)
        {
            try
            {
                // Types are resolved through SessionBinder while the stream is read.
                BinaryFormatter bf = new BinaryFormatter { Binder = new SessionBinder() };

                // The deserialization constructor fills only the _ds fields, so the carrier's own
                // collections stay empty.
                var data = (Storage)bf.Deserialize(stream);
                // Clear and then Add rebuild the camera name dictionary through ListUpdated.
                Cameras.Clear();
                foreach (var camera in data._dsCameras)
                {
                    Cameras.Add(camera);
                }
                Lights.Clear();
                foreach (var light in data._dsLights)
                {
                    Lights.Add(light);
                }

                // A saved index of -1, meaning no selected camera, throws here and makes the
                // method return false.
                SelectedCamera = Cameras[data._dsSelectedCamera];
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the lights and cameras as lists, plus the index of the selected camera, under the
        /// keys that the deserialization constructor reads.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("l", new List<ILightWithMetaData>(Lights));
            info.AddValue("c", new List<ICameraWithMetaData>(Cameras));
            // The index is -1 when no camera is selected or the selected camera is not in Cameras.
            info.AddValue("sc", Cameras.IndexOf(SelectedCamera));
        }

        /// <summary>
        /// Used only by the formatter. The result serves as a carrier, and LoadState copies its _ds
        /// fields into the shared instance.
        /// </summary>
        protected Storage(SerializationInfo info, StreamingContext context)
        {
            _dsLights = (List<ILightWithMetaData>)info.GetValue("l", typeof(List<ILightWithMetaData>));
            _dsCameras = (List<ICameraWithMetaData>)info.GetValue("c", typeof(List<ICameraWithMetaData>));
            _dsSelectedCamera = info.GetInt32("sc");
        }

        /// <summary>
        /// Replaces the history with one entry for the loaded file and reads the saved state from
        /// it.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            var historyManager = HistoryManager.Instance;
            // Earlier history is dropped, because it refers to the scene that is being replaced.
            historyManager.Clear();
            var fileProbe = new FileProbe(fileName);
            // The item needs only the probe's names: its handles are closed so the file can be saved over.
            fileProbe.CloseHandles();
            var historyItem = new SceneLoadedHistoryItem(fileProbe);
        	// The read-only flag stops the camera and light additions in LoadState from being
        	// recorded one by one.
        	historyManager.ReadOnly = true;
            var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            var r = LoadState(stream);
        	stream.Close();
            historyManager.ReadOnly = false;
            // The single scene-loaded item is added after the flag is lifted, and false is passed
            // as the second argument.
            historyManager.Add(historyItem, false);

            return r;
        }

        /// <summary>
        /// Tells which public list raised an event. Timers and any other sender map to Unknown.
        /// </summary>
        public ListType GetListType(object o)
        {
            if (o == Models) return ListType.Models;
            if (o == Lights) return ListType.Lights;
            if (o == Cameras) return ListType.Cameras;
            return ListType.Unknown;
        }

        /// <summary>
        /// Passes the zoom factor to the engine's root transformation controller.
        /// </summary>
        public void Zoom(double k)
        {
            MainWindow.TheEngine._rootTransformationController.ZoomModel(TransformationController.MouseAction.Zoom, k, true);
        }

        public void Rotate(double x, double y, double z)
        {
            MainWindow.TheEngine._rootTransformationController.RotateModel(x, y, z, true);
        }

        /// <summary>
        /// Camera moves and rotations are handed to the camera transformation controller singleton.
        /// </summary>
        public void MoveCamera(ICameraWithMetaData cameraWithMetaData, MoveDirection direction, double distance)
        {
            CameraTransformationController.Instance.MoveCamera(cameraWithMetaData, direction, distance);
        }

        public void RotateCamera(ICameraWithMetaData cameraWithMetaData, RotateDirection direction, double angle)
        {
            CameraTransformationController.Instance.RotateCamera(cameraWithMetaData, direction, angle);
        }

        /// <summary>
        /// Opens a history item holding the current transform and scale. MouseAction.None opens
        /// none, and any earlier item is then left as it is.
        /// </summary>
        public void OnStartSceneTransformation(Visual3D model, Visualizator.Config.MouseAction action)
        {
            if (action != Visualizator.Config.MouseAction.None)
            {
                sceneTransformationHistoryItem = new SceneTransformationHistoryItem(model.Transform, action)
                                                     {
                                                         OldScaleVector = Instance.SelectedCamera.Scale
                                                     };
            }
        }

        public void OnEndSceneTransformation(Visual3D model)
        {

            // History is written only when the transform matrix actually changed, so an operation
            // with no effect leaves no entry.
            if (sceneTransformationHistoryItem != null && sceneTransformationHistoryItem.OldTransform.Value != model.Transform.Value)
            {
                sceneTransformationHistoryItem.NewTransform = model.Transform;
                sceneTransformationHistoryItem.NewScaleVector = Instance.SelectedCamera.Scale;
                MainWindow.TheHistoryManager.Add(sceneTransformationHistoryItem, true);
                // Clearing the item closes the operation, so a later end call without a new start
                // records nothing.
                sceneTransformationHistoryItem = null;
            }
        }


        /// <summary>
        /// The default is relative, which scales from the camera scale saved at the start of the
        /// operation.
        /// </summary>
        public void OnZoomModel(double x, double y, double z)
        {
            OnZoomModel(x, y, z, true);
        }

        /// <summary>
        /// Sets the camera scale to the inverse of the zoom. Relative with a saved scale of (1,1,1)
        /// and x=2 gives 0.5. Absolute with x=4 gives 0.25. A zero factor yields infinity.
        /// </summary>
        public void OnZoomModel(double x, double y, double z, bool relative)
        {
            // Reads the open history item, so OnStartSceneTransformation must have run with an
            // action other than None.
            var k = sceneTransformationHistoryItem.OldScaleVector;
            SelectedCamera.Scale = relative ?
                new Vector3D(k.X / x, k.Y / y, k.Z / z) : 
                new Vector3D(1 / x, 1 / y, 1 / z);
        }
        
        /// <summary>
        /// Applies a transform to the root visual inside one start and end pair, so each call
        /// produces at most one history item.
        /// </summary>
        private void TransformScene(Transform3D transform, Visualizator.Config.MouseAction action, bool relative = true)
        {
            var visual = MainWindow.TheEngine.rootVisual;
            OnStartSceneTransformation(visual, action);
            if (!relative)
            {
                visual.Transform = transform;
            }
            else
            {
                // The group applies the existing transform first and the new one after it, so the
                // new transform acts in world coordinates. The result is flattened into one
                // matrix.
                var transform3DGroup = new Transform3DGroup();
                transform3DGroup.Children.Add(visual.Transform);
                transform3DGroup.Children.Add(transform);
                visual.Transform = new MatrixTransform3D(transform3DGroup.Value);
            }
            // Zooms also update the camera scale, so the scale stays in step with the scene
            // transform.
            if (transform is ScaleTransform3D)
            {
                var transformscale = transform as ScaleTransform3D;
                OnZoomModel(transformscale.ScaleX, transformscale.ScaleY, transformscale.ScaleZ, relative);
            }
            OnEndSceneTransformation(visual);
        }

        /// <summary>
        /// Rotates by angle degrees about axis through center, which is the origin by default.
        /// </summary>
        public void RotateScene(Vector3D axis, double angle, Point3D center = new Point3D(), bool relative = true)
        {
            TransformScene(new RotateTransform3D(new AxisAngleRotation3D(axis, angle), center), Config.MouseAction.RotateScene, relative);
        }

        public void ZoomScene(Vector3D zoom, bool relative = true)
        {
            // Assigning the camera to itself records no history, but it rebroadcasts its scale
            // before the zoom.
            SelectedCamera = SelectedCamera;
            TransformScene(new ScaleTransform3D(zoom), Config.MouseAction.ZoomScene, relative);
        }

        /// <summary>
        /// Uses the same factor on all three axes.
        /// </summary>
        public void ZoomScene(double zoom, bool relative = true)
        {
            ZoomScene(new Vector3D(zoom, zoom, zoom), relative);
        }

        /// <summary>
        /// Holds the one shared Storage. The CLR runs the static constructor once, so the instance
        /// is created lazily on first access and only once.
        /// </summary>
        private sealed class StorageCreator
        {
            static StorageCreator()
            {
                Instance = new Storage();
            }

            public static Storage Instance { get; private set; }

            public StorageCreator()
            {
            }
        }
    }

}
