/*
 * Nested data classes for the settings editor that raise property-change notifications so that
 * bound controls refresh. PresetObj groups a named preset with a collection of PresetElement
 * entries, and each entry keeps a reference back to the PresetObj that owns it. PresetString turns
 * a preset into one pipe-separated line. StringStringObsStringString pairs two strings with a
 * collection of StringStringObj, but its setters raise no notifications.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using static Spanner2.MainWindow;

namespace Spanner2
{
    public partial class SettingsEditor : Window, INotifyPropertyChanged
	{
		#region Public Class
		/// <summary>
		/// Presets has no initializer, so it must be assigned before PresetString runs; calling Any
		/// on a null collection throws ArgumentNullException.
		/// </summary>
		public class PresetObj : INotifyPropertyChanged
		{
			#region Private Events
			public event PropertyChangedEventHandler? PropertyChanged;
			#endregion

			#region Event Handlers
			/// <summary>
			/// Every setter passes nameof explicitly, so the CallerMemberName default is not relied
			/// on. The event fires only when something has subscribed.
			/// </summary>
			private void NotifyPropertyChanged([CallerMemberName] string? propertyName = "")
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
			#endregion

			#region Private Backer
			private string name;
			public string Name
			{
				#region Getter
				get { return name; }
				#endregion

				#region Setter
				set
				{
					name = value;
					NotifyPropertyChanged(nameof(Name));
				}
				#endregion
			}
			#endregion

			#region Private Backer
			private Type? presetType;
			public Type? PresetType
			{
				#region Getter
				get { return presetType; }
				#endregion

				#region Setter
				set
				{
					presetType = value;
					NotifyPropertyChanged(nameof(PresetType));
				}
				#endregion
			}
			#endregion

			#region Public Backer
			/// <summary>
			/// Replacing the whole collection raises no notification. Only additions and removals
			/// inside the ObservableCollection reach bound controls.
			/// </summary>
			public ObservableCollection<PresetElement> Presets { get; set; }
			#endregion

			#region Public Class
			public class PresetElement : INotifyPropertyChanged
			{
				#region Private Events
				public event PropertyChangedEventHandler? PropertyChanged;
				#endregion

				#region Event Handlers
				private void NotifyPropertyChanged([CallerMemberName] string? propertyName = "")
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
				}
				#endregion

				#region Private Backer
				private string propertyField;
				public string PropertyField
				{
					#region Getter
					get { return propertyField; }
					#endregion

					#region Setter
					set
					{
						propertyField = value;
						NotifyPropertyChanged(nameof(PropertyField));
					}
					#endregion
				}
				#endregion

				#region Private Backer
				private string val;
				public string Val
				{
					#region Getter
					get { return val; }
					#endregion

					#region Setter
					set
					{
						val = value;
						NotifyPropertyChanged(nameof(Val));
					}
					#endregion
				}
				#endregion

				#region Private Backer
				private PresetObj preset;
				public PresetObj Preset
				{
					#region Getter
					get { return preset; }
					#endregion

					#region Setter
					set
					{
						preset = value;
						NotifyPropertyChanged(nameof(Preset));
					}
					#endregion
				}
				#endregion

				#region Constructor
				/// <summary>
				/// Stores the back-reference to the owning preset. PropertyField and Val stay null
				/// until they are set.
				/// </summary>
				public PresetElement(PresetObj presetObj)
				{
					Preset = presetObj;
				}
				#endregion

				#region Methods
				/// <summary>
				/// For example, PropertyField "Width" and Val "10" give "Width=10". A null part is
				/// concatenated as empty text.
				/// </summary>
				public string PresetElementString()
				{
					return PropertyField + "=" + Val;
				}
				#endregion
			}
			#endregion

			#region Methods
			/// <summary>
			/// Elements with a null or empty Val are dropped. If no element has a value, the result
			/// is empty rather than the bare name. For example, Name "A" with elements X="1", Y=""
			/// and Z="3" gives "A|X=1|Z=3".
			/// </summary>
			public string PresetString()
			{
				if (Presets.Any(fn => !string.IsNullOrEmpty(fn.Val)))
				{
					return Name + "|" + string.Join("|", Presets.Where(fn => !string.IsNullOrEmpty(fn.Val)).Select(fn => fn.PresetElementString()));
				}
				return string.Empty;
			}
			#endregion
		}
		#endregion

		#region Public Class
		/// <summary>
		/// PropertyChanged is declared here, but neither S1, S2 nor StringStrings raises it. Bound
		/// controls see only changes made inside the collection itself.
		/// </summary>
		public class StringStringObsStringString : INotifyPropertyChanged
		{
			#region Private Events
			public event PropertyChangedEventHandler? PropertyChanged;
			#endregion

			#region Event Handlers
			private void NotifyPropertyChanged([CallerMemberName] string? propertyName = "")
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
			#endregion

			#region Public Backer
			public string S1 { get; set; }
			#endregion

			#region Public Backer
			public string S2 { get; set; }
			#endregion

			#region Private Backer
			private ObservableCollection<StringStringObj> stringStrings;
			public ObservableCollection<StringStringObj> StringStrings
			{
				#region Getter
				get { return stringStrings; }
				#endregion

				#region Setter
				set
				{
					stringStrings = value;
				}
				#endregion
			}
			#endregion
		}
		#endregion
	}
}
