using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Fires when a parameter is changed
    /// </summary>
    /// <param name="sender"></param>
    public delegate void OnChanged(Object sender);

    /// <summary>
    /// Interface for data storage between plugins
    /// </summary>
    public interface IStorage : ICameraTransformationController
    {
        /// <summary>
        /// Shows a status message.
        /// </summary>
        void SetState(string stateMessage);

        /// <summary>
        /// The default mode is Replace, and a null parent puts the group at the root.
        /// </summary>
        IModelGroup AddModelGroup(string name, IModelGroup parent = null, AddModeIfExists mode = AddModeIfExists.Replace);
        /// <summary>
        /// A null parent places the holder at the root.
        /// </summary>
        IModel3DHolder AddModel3DHolder(IModel3DWithMetaData model, IModelGroup parent = null);

        /// <summary>
        /// Выделяет модель по умолчанию, запас памяти под модель, расширяет записи от mesh'а 
        /// </summary>
        /// <param name="name">Название модели для включения в список моделей</param>
        /// <param name="title">Видимый заголовок для отображения в списке моделей, newtitle = name+" "+newtitle</param>
        /// <param name="visible">Нужно ли отображать модель</param>
        /// <param name="group">Группа, в которую добавляется модель</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Модель, добавленная в хранилище</returns>
        IModel3DWithMetaData AddModel(string name, string title = null, bool visible = true, IModelGroup group = null,
            AddModeIfExists mode = AddModeIfExists.ReturnOldCleared);

        /// <summary>
        /// Выделяет модель "Point light"(точечный источник света), запас памяти под модель, расширяет записи от mesh'а  
        /// </summary>
        /// <param name="name">Название модели для включения в список источников света</param>
        /// <param name="position">Положение источника</param>
        /// <param name="title">Видимый заголовок для отображения в списке источников света</param>
        /// <param name="visible">Нужно ли отображать модель</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Источник света, добавленная в хранилище</returns>
        ILightWithMetaData AddPointLight(string name, Point3D position, string title = null, bool visible = true,
            AddModeIfExists mode = AddModeIfExists.Replace);

        /// <summary>
        /// Выделяет модель "Directional light"(Дистанционный источник света), запас памяти под модель, расширяет записи от mesh'а  
        /// </summary>
        /// <param name="name">Название модели для включения в список источников света</param>
        /// <param name="direction">Направление света</param>
        /// <param name="title">Видимый заголовок для отображения в списке источников света</param>
        /// <param name="visible">Нужно ли отображать модель</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Источник света, добавленная в хранилище</returns>
        ILightWithMetaData AddDirectionalLight(string name, Vector3D direction, string title = null,
            bool visible = true, AddModeIfExists mode = AddModeIfExists.Replace);

        /// <summary>
        /// Выделяет модель "Ambient light"(Окружающий источник света), запас памяти под модель, расширяет записи от mesh'а  
        /// </summary>
        /// <param name="name">Название модели для включения в список источников света</param>
        /// <param name="title">Видимый заголовок для отображения в списке источников света</param>
        /// <param name="visible">Нужно ли отображать модель</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Источник света, добавленная в хранилище</returns>
        ILightWithMetaData AddAmbientLight(string name, string title = null, bool visible = true,
            AddModeIfExists mode = AddModeIfExists.Replace);

        /// <summary>
        /// Выделяет перспективную камеру, запас памяти под модель, расширяет записи от mesh'а 
        /// </summary>
        /// <param name="name">Название модели для включения в список камер</param>
        /// <param name="title">Видимый заголовок для отображения в списке камер, newtitle = name+" "+newtitle</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Модель, добавленная в хранилище</returns>
        ICameraWithMetaData AddPerspectiveCamera(string name, Point3D position, Vector3D look, Vector3D up,
            double fieldOfView, string title = null, AddModeIfExists mode = AddModeIfExists.Replace,
            bool rotationEnabled = true, bool zoomEnabled = true, bool moveInPerpendicularPlaneEnabled = true,
            bool moveInParallelPlaneEnabled = true);

        /// <summary>
        /// Выделяет ортографическую камеру, запас памяти под модель, расширяет записи от mesh'а 
        /// </summary>
        /// <param name="name">Название модели для включения в список камер</param>
        /// <param name="title">Видимый заголовок для отображения в списке камер, newtitle = name+" "+newtitle</param>
        /// <param name="mode">Что сделать при обнаружении одноименной модели из исходного хранилища</param>
        /// <returns>Модель, добавленная в хранилище</returns>
        ICameraWithMetaData AddOrthographicCamera(string name, Point3D position, Vector3D look, Vector3D up,
            double width, string title = null, AddModeIfExists mode = AddModeIfExists.Replace,
            bool rotationEnabled = true, bool zoomEnabled = true, bool moveInPerpendicularPlaneEnabled = true,
            bool moveInParallelPlaneEnabled = true);

        /// <summary>
        /// Получить модель по имени
        /// </summary>
        /// <param name="name">Уникальное имя</param>
        /// <returns>Найденная модель или null</returns>
        IModel3DWithMetaData GetModelByName(string name);

        /// <summary>
        /// Получить камеру по имени
        /// </summary>
        /// <param name="name">Уникальное имя</param>
        /// <returns>Найденная камера или null</returns>
        ICameraWithMetaData GetCameraByName(string name);

        /// <summary>
        /// Получить источник света по имени
        /// </summary>
        /// <param name="name">Уникальное имя</param>
        /// <returns>Найденснй источник света или null</returns>
        ILightWithMetaData GetLightByName(string name);

        /// <summary>
        /// Удаляет модель с именем name из базы и из модели
        /// </summary>
        /// <param name="name">Имя модели</param>
        void RemoveModelByName(string name);

        /// <summary>
        /// Удаляет камеру с именем name из базы и из модели
        /// </summary>
        /// <param name="name">Имя камеры</param>
        void RemoveCameraByName(string name);

        /// <summary>
        /// Удаляет источник света с именем name из базы и из модели
        /// </summary>
        /// <param name="name">Имя источника света</param>
        void RemoveLightByName(string name);

        /// <summary>
        /// Removes a model given its object rather than its name.
        /// </summary>
        void RemoveModel(IModel3DWithMetaData model);

        void RemoveCamera(ICameraWithMetaData camera);

        void RemoveLight(ILightWithMetaData light);

        /// <summary>
        /// Returns a list because the same name can appear more than once in the tree.
        /// </summary>
        IList<IModelGroup> GetModelGroupByName(string name, IModelGroup root = null);
        IList<IModel3DHolder> GetModelHolders(IModel3DWithMetaData model3DWithMetaData, IModelGroup root = null);
        IList<IModel3DWithMetaData> GetAllModels(IModelGroup root = null);
        /// <summary>
        /// Groups that become empty are removed too, unless removeEmptyGroups is set to false.
        /// </summary>
        void RemoveModelHolders(IModel3DWithMetaData model, IModelTreeNode root = null, bool removeEmptyGroups = true);

        /// <summary>
        /// All factories for controls that edit the given type.
        /// </summary>
        IEnumerable<IUIControlFactory> GetControlFactoryByType(Type type);
        IUIControlFactory GetControlFactoryByName(Type type);

        /// <summary>
        /// Named raw data shared between plugins. CommitRawData finishes a change.
        /// </summary>
        void AddRawData(string name, Object obj);
        Object GetRawData(string name);
        void CommitRawData(string name);
        void RemoveRawData(string name);

        /// <summary>
        /// Загружает данные из файла, сами разбираются, что это за файл
        /// </summary>
        /// <param name="filepath"></param>
        bool LoadData(string filepath,bool allow_interactive = false, string source_type = "unknown");

        /// <summary>
        /// Обновляет все помеченные устаревшими модели, возвращает количество обновлённых моделей
        /// </summary>
        int RefreshUpdatedModels();

        /// <summary>
        /// Делает выбранной выделенную модель
        /// </summary>
        /// <param name="name"></param>
        void MakeSelectedModel(string name);

        /// <summary>
        /// Текущая выделенная камера
        /// </summary>
        ICameraWithMetaData SelectedCamera { get; set; }

        IModelPropertyAccessor GetModelGroupPropertyAccessor(IModelGroup modelGroup);
        IModel3DHolder GetModelHolderFromTreeByName(string name, IModelGroup root = null);
        IModelTreeNode GetNodeByFullPath(string fullPath, IModelTreeNode root = null);

        /// <summary>
        /// Сброс хранилища до умолчального значения, плюсом -- инициализация базовой сцены
        /// </summary>
        void ResetAndInit();

        /// <summary>
        /// Функция, обеспечивающая загрузку
        /// </summary>
        /// <param name="fileName">Загружаемый файл</param>
        /// <returns>Удачно/нет</returns>
        bool LoadFromFile(string fileName);

        /// <summary>
        /// Zooms the view by factor k.
        /// </summary>
        void Zoom(double k);
        /// <summary>
        /// Rotates the view by the given x, y and z amounts.
        /// </summary>
        void Rotate(double x, double y, double z);
        void ZoomScene(Vector3D zoom, bool relative = true);
        void ZoomScene(double zoom, bool relative = true);
        /// <summary>
        /// The default center is the origin. With relative set, the change is added to the current
        /// state instead of replacing it.
        /// </summary>
        void RotateScene(Vector3D axis, double angle, Point3D center = new Point3D(), bool relative = true);
    }
}
