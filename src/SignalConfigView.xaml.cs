/*
 * Defines one DataGrid row of a signal pattern: a tick count clamped at zero, a time value and an
 * on/off state with its label. Setters raise change notifications so bound rows refresh. Through
 * IEditableObject a row is snapshotted on BeginEdit, restored on CancelEdit and committed on
 * EndEdit, letting the grid roll back an edited row.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObmeTo
{
    public class SignalPatternEntry : ViewModelNotifyBase, IEditableObject
    {
        public SignalPatternEntry() { }
        public SignalPatternEntry(int reqValue)
        {
            _reqValue = reqValue;
        }

        private int _reqValue;
        public int ReqValue
        {
            get
            {
                return (_reqValue);
            }
            set
            {
                _reqValue = Convert.ToInt32(value);
                // Negative input is clamped to zero, so no entry lowers a pattern total;
                // notification fires even when the value is unchanged.
                if (_reqValue < 0) _reqValue = 0;
                OnPropertyChanged("ReqValue");
            }
        }
        public double _actualTimeValue;
        public double ActualTimeValue
        {
            get
            {
                return (_actualTimeValue);
            }
            set
            {
                _actualTimeValue = value;
                OnPropertyChanged("ActualTimeValue");
            }
        }
        private bool _isOnEntry;
        public bool IsOnEntry { get
            {
                return (_isOnEntry);
            }
            set
            {
                _isOnEntry = value;
                OnPropertyChanged("IsOnEntry");
                // OnOffLabel is derived from IsOnEntry, so its change is announced here too, or
                // the bound label would go stale.
                OnPropertyChanged("OnOffLabel");
            }
        }
        public string OnOffLabel
        {
            get
            {
                if (IsOnEntry)
                {
                    return "ON";
                }
                else
                {
                    return "OFF";
                }
            }
        }
        /// <summary>
        /// Starting as true lets CancelEdit act on a freshly added row that never had BeginEdit.
        /// </summary>
        public bool isNew = true;
        public SignalPatternEntry backupCopy;
        public bool inEdit = false;
        
        /// <summary>
        /// Implements IEditable interface for editing DataGrid rows of signal patterns
        /// </summary>
        public void BeginEdit()
        {
            if (inEdit)
                return;
            inEdit = true;
            // A memberwise clone suffices because the restored members are value types; repeated
            // BeginEdit calls keep the first snapshot.
            backupCopy = this.MemberwiseClone() as SignalPatternEntry;
        }

        public void CancelEdit()
        {
            if (inEdit || isNew)
            {
                inEdit = false;
                isNew = false;
                // Restoring through the setters raises notifications so the grid redisplays old
                // values; without a backup only the flags are cleared.
                if (backupCopy != null)
                {
                    this.ReqValue = backupCopy.ReqValue;
                    this.IsOnEntry = backupCopy.IsOnEntry;
                    this.ActualTimeValue = backupCopy.ActualTimeValue;
                }
            }
        }

        public void EndEdit()
        {
            if (inEdit)
            {
                inEdit = false;
                // Dropping the backup commits the edit, so a later CancelEdit has nothing to
                // restore.
                backupCopy = null;
            }
        }
    }
}
