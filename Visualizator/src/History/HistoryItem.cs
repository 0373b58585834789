/*
 * Represents one history entry with a title and an active flag, raising change notifications only
 * when either value actually changes. Undo clears the flag and Redo sets it; subclasses can
 * override both.
 */
using System;
using System.ComponentModel;

namespace Visualizator.History
{
	/// <summary>
	/// Class that is responsible for undo/redo operation
	/// </summary>
	[Serializable]
	public class HistoryItem : INotifyPropertyChanged
	{
		protected const string TitleProperty = "Title";
		private string _title;
		public virtual string Title {
			get { return _title; }
			protected set {
				string oldTitle = _title;
				_title = value;
				if (_title != oldTitle)
					NotifyPropertyChanged(TitleProperty);
			}
		}

		private bool _active = false;
		public bool Active {
			get { return _active; }
			set {
				bool wasActive = _active;
				_active = value;
				if (_active != wasActive)
					NotifyPropertyChanged("Active");
			}
		}

		/// <summary>
		/// Changes title when the language changes.
		/// </summary>
		public void onLanguageChanged()
		{
			// Raises a Title notification without changing _title, so listeners re-read Title.
			NotifyPropertyChanged(TitleProperty);
		}

		#region Notifications

		/// <summary>
		/// Keeps the event's backing field out of serialization, so subscribers are not saved with
		/// the item.
		/// </summary>
		[field: NonSerialized()]
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(String info) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(info));
		}
		#endregion

		public virtual void Undo() {
			Active = false;
		}
		public virtual void Redo() {
			Active = true;
		}
		/// <summary>
		/// On false, HistoryManager.Add appends the given item as a separate entry.
		/// </summary>
		public virtual bool Merge(HistoryItem historyItem) {
			return false;
		}
	}

}
