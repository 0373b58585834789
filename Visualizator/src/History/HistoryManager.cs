using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Diagnostics;

namespace Visualizator.History
{
	/// <summary>
	/// Class for undo/redo operation
	/// </summary>
	[Serializable]
	public class HistoryManager : INotifyPropertyChanged, ISerializable
	{
		public ObservableCollection<HistoryItem> Items = new ObservableCollection<HistoryItem>();
		private int _activeIndex = -1;
		public bool ReadOnly { get; set; }
		
		private readonly Stack<ITransaction> _transactions = new Stack<ITransaction>(); 
		public int ActiveIndex {
			get { return _activeIndex; }
			set {
				bool read = ReadOnly;
				ReadOnly = true;
				try {
					int active_count = _activeIndex;
					for (int i = active_count; i > value; --i) {
						Items[i].Undo();
					}
					for (int i = active_count + 1; i <= value; ++i) {
						Items[i].Redo();
					}
					_activeIndex = value;
					if (_activeIndex != active_count)
						NotifyPropertyChanged("ActiveIndex");
				}
				finally {
					ReadOnly = read;
				}
			}
		}

		public static HistoryManager Instance {
			get {
				return HistoryManagerCreator.Instance;
			}
		}

		#region SerializarionRegion

		readonly List<HistoryItem> _deserializationList;
		protected HistoryManager(SerializationInfo info, StreamingContext context) {
			_activeIndex = info.GetInt32("idx");
			_deserializationList = (List<HistoryItem>)info.GetValue("items", typeof(List<HistoryItem>));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("idx", _activeIndex);
			info.AddValue("items", new List<HistoryItem>(Items));
		}
		#endregion

		public HistoryManager() {
			ReadOnly = false;
			Config.onLanguageChanged += onLanguageChanged;
		}

		public void Undo() {
			--ActiveIndex;
		}
		public void Redo() {
			++ActiveIndex;
		}

		/// <summary>
		/// Adds action to history.
		/// </summary>
		/// <param name="item">HistoryItem holding redo/undo methods</param>
		/// <param name="merge">If true try to merge it with previous. Should be true when changing active object properties</param>
		public void Add(HistoryItem item, bool merge = false) {
			if (ReadOnly)
				return;
			if (_transactions.Count > 0) {
				_transactions.Peek().Add(item, merge);
				return;
			}
			while(Items.Count > ActiveIndex + 1) {
				Items.RemoveAt(Items.Count - 1);
			}
			item.Active = true;
			if (merge && _activeIndex >= 0 && Items[_activeIndex].Merge(item))
				return;
			Items.Add(item);
			++_activeIndex;
			NotifyPropertyChanged("ActiveIndex");
		}

		private void onLanguageChanged(System.Globalization.CultureInfo cultureinfo)
		{
			foreach (HistoryItem hi in Items)
			{
				hi.onLanguageChanged();
			}
		}

		private sealed class HistoryManagerCreator {
			public static HistoryManager Instance { get; private set; }
			static HistoryManagerCreator() {
				Instance = new HistoryManager();
			}
		}

		#region Notifications
		[field: NonSerialized()]
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(String info) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(info));
		}
		#endregion

		/// <summary>
		/// Removes all items from manager.
		/// </summary>
		public void Clear() {
			_activeIndex = -1;
			Items.Clear();
		}


		/// <summary>
		/// Starts the new transaction, all history update should be added to the transaction.
		/// </summary>
		/// <param name="transaction">Transaction object</param>
		public void StartTransaction(ITransaction transaction) {
			_transactions.Push(transaction);
		}

		/// <summary>
		/// Stops transaction
		/// </summary>
		/// <returns>returns transaction object</returns>
		public ITransaction StopTransaction() {
			return _transactions.Pop();
		}

		/// <summary>
		/// Serializes history manager.
		/// </summary>
		/// <param name="stream">Stream the history is written to</param>
		public void SaveSession(Stream stream) {
			BinaryFormatter bf = new BinaryFormatter();
			bf.Serialize(stream, this);
		}

		/// <summary>
		/// Deserilizes history manager.
		/// </summary>
		/// <param name="stream">Stream with stored history</param>
		/// <returns>true on success</returns>
		public bool LoadSession(Stream stream) {
			try {
				BinaryFormatter bf = new BinaryFormatter { Binder = new SessionBinder() };

				HistoryManager tempInstance = (HistoryManager)bf.Deserialize(stream);
				Clear();
				_activeIndex = -1;
				foreach (var i in tempInstance._deserializationList) {
					Items.Add(i);
					if (_activeIndex < tempInstance._activeIndex)
						++ActiveIndex;
				}
			}
			catch (Exception ex) {
				Logger.Debug(ex.Message);
				return false;
			}

			return true;
		}
	}
}
