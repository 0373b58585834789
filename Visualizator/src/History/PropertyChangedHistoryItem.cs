/*
 * Records one property change on a scene object as an undoable history step. The object is kept by
 * name and kind rather than by reference. Undo, redo and the title look the live object up again
 * in Storage.Instance, and when nothing is found, undo and redo do nothing. The old value is
 * deep-copied where possible. Merge folds a later change of the same property into this step by
 * taking its newer value.
 */
using System;
using System.Windows.Media;
using Contracts;

namespace Visualizator.History
{
	[Serializable]
	public class PropertyChangedHistoryItem : HistoryItem
	{
		private readonly string _name;
		private readonly object _oldValue;
		private object _newValue;

		public bool ObjectFromStorage { get; private set; }

		#region ObjectType enum

		private enum ObjectType
		{
			Model,
			Light,
			Camera,
			ModelGroup,
			Other
		}

		#endregion

		private readonly ObjectType _type = ObjectType.Other;

		public PropertyChangedHistoryItem(IObjectWithMetaData objectWithMetaData, string propertyName, object oldValue, object newValue)
		{
			_name = objectWithMetaData.Name;
			PropertyName = propertyName;
			// These checks run in order, so the last match wins. An object matching none stays
			// Other, and GetObj then returns null.
			if (objectWithMetaData is Model3DWithMetaData)
				_type = ObjectType.Model;
			if (objectWithMetaData is LightWithMetaData)
				_type = ObjectType.Light;
			if (objectWithMetaData is CameraWithMetaData)
				_type = ObjectType.Camera;
			if (objectWithMetaData is ModelGroupPropertyAccessor)
				_type = ObjectType.ModelGroup;
			ObjectFromStorage = GetObj() == objectWithMetaData;
			// Colours are kept as SerializableColor, which a session can store; SetProperty turns them back.
			if (oldValue is Color) oldValue = (SerializableColor)(Color)oldValue;
			if (newValue is Color) newValue = (SerializableColor)(Color)newValue;

			// Cloning stops later changes to a mutable old value from altering what Undo restores.
			// A value the copier cannot clone is kept as the same reference.
			try
			{
				_oldValue = ObjectCopier.Clone(oldValue);
			}
			catch (Exception)
			{
				_oldValue = oldValue;
			}
			NewValue = newValue;
		}

		public string PropertyName { get; private set; }

		public object NewValue
		{
			get { return _newValue; }
			set
			{
				_newValue = value;
				// Raised because Title includes the new value.
				NotifyPropertyChanged(TitleProperty);
			}
		}

		public override string Title
		{
			get
			{
				var obj = GetObj();
				// Uses the live object's current title when it is found, and otherwise the stored
				// name.
				return string.Format(Utils.GetUIString("historyPropertyChanged"), obj == null ? _name : obj.Title, PropertyName, _newValue);
			}
		}

		public override bool Merge(HistoryItem historyItem)
		{
			var p = historyItem as PropertyChangedHistoryItem;
			// Only a change to the same property on an object of the same kind and name merges.
			// This item keeps its own old value, so a single undo returns to the state before the
			// first merged change.
			if (p == null || p.PropertyName != PropertyName || p._type != _type || p._name != _name)
				return false;

			NewValue = p.NewValue;
			return true;
		}

		public override void Undo()
		{
			base.Undo();
			var model3DWithMetaData = GetObj();
			if (model3DWithMetaData != null) model3DWithMetaData.SetProperty(PropertyName, _oldValue);
		}

		/// <summary>
		/// Returns null for Other or when the lookup by name finds nothing.
		/// </summary>
		private ObjectWithMetaData GetObj()
		{
			var storage = Storage.Instance;
			ObjectWithMetaData propertyOwner = null;
			if (_type == ObjectType.Camera)
				propertyOwner = (CameraWithMetaData)storage.GetCameraByName(_name);
			if (_type == ObjectType.Light)
				propertyOwner = (LightWithMetaData)storage.GetLightByName(_name);
			if (_type == ObjectType.Model)
				propertyOwner = (Model3DWithMetaData)storage.GetModelByName(_name);
			if (_type == ObjectType.ModelGroup)
			{
				// For model groups the stored name serves as a full path. The group found is
				// wrapped in a new accessor so its properties can be set like the other kinds.
				var modelGroup = (IModelGroup)storage.GetNodeByFullPath(_name, null);
				if (modelGroup != null) propertyOwner = new ModelGroupPropertyAccessor(modelGroup);
			}
			return propertyOwner;
		}

		public override void Redo()
		{
			base.Redo();
			var model3DWithMetaData = GetObj();
			if (model3DWithMetaData != null) model3DWithMetaData.SetProperty(PropertyName, NewValue);
		}
	}
}
