/*
 * Button and text-box handlers for the settings window that edit the ordered lists behind it:
 * sales-data classification columns and custom commands, product-library field maps and commands,
 * product navigators, position labels, automations and their actions, PSA export lists and
 * classification maps. Each handler first finds the item it acts on, from the button's DataContext
 * or Tag. It then finds the collection that owns that item by searching the window's top-level
 * collections or by climbing a fixed number of visual-tree levels to an ancestor whose DataContext
 * is the owner. Those climbs depend on how deeply the XAML templates nest the buttons, so changing
 * a template's panel structure can make a handler silently do nothing. Moves use one pattern:
 * remove the item, then reinsert it one position away.
 */
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.ExtendedProperties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using static Spanner2.SalesDataInterfaceObj;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for SettingsEditor.xaml
    /// </summary>
    public partial class SettingsEditor : Window, INotifyPropertyChanged
    {

		/// <summary>
		/// Handles Add, Delete and other tags for classification columns. "Add" needs the button
		/// bound to the interface itself. Any other case needs the button bound to a column pair,
		/// and the owning interface is then found by walking up the visual tree. A tag other than
		/// "Add" or "Delete" on a pair button only raises the change notification and refreshes the
		/// list.
		/// </summary>
		private void Button_MoveSalesDataClassificationColumn_Click(object sender, RoutedEventArgs e)
		{
			if(sender is Button)
			{
				Button button = sender as Button;
				if(button.Tag is string)
				{
					string tag = (string)button.Tag;
					if(tag == "Add" && button.DataContext is SalesDataInterfaceObj)
					{
						SalesDataInterfaceObj salesDataInterfaceObj = button.DataContext as SalesDataInterfaceObj;
						// The new pair gets placeholder text built from the language strings, so
						// the user sees a labelled row to edit.
						salesDataInterfaceObj.ClassificationColumns.Add(new StringStringObj(SpannerLanguage.Classification, SpannerLanguage.Column + " " + SpannerLanguage.Code));
						// Looks for the list among the children of the StackPanel two logical
						// levels up, and rebuilds its item containers so the new row appears.
						if(button.Parent is StackPanel stackPanel)
						{
							if (stackPanel.Parent is StackPanel stackPanel2)
							{
								if (stackPanel2.Children.OfType<ItemsControl>().FirstOrDefault() is ItemsControl itemsControl)
									itemsControl.Items.Refresh();
							}
						}

						salesDataInterfaceObj.CallPropertyChanged(nameof(salesDataInterfaceObj.ClassificationColumns));
					}
					else if(button.DataContext is StringStringObj)
					{
						StringStringObj strObj = button.DataContext as StringStringObj;
						if (button.Parent is StackPanel parent)
						{
							// Expected nesting: button, inner StackPanel, a visual parent, then a
							// StackPanel whose DataContext is the SalesDataInterfaceObj that owns
							// the pair.
							var screenGrandparent = VisualTreeHelper.GetParent(parent);
							if (screenGrandparent != null)
							{
								var tabHeaderGreatgrandparent = VisualTreeHelper.GetParent(screenGrandparent);
								if (tabHeaderGreatgrandparent != null && tabHeaderGreatgrandparent is StackPanel stackPanelTabHeader)
								{
									if (stackPanelTabHeader.DataContext is SalesDataInterfaceObj salesDataInterfaceObj)
									{
										// Acts only when the pair really belongs to the interface
										// found by the climb, so a mismatched template level
										// cannot remove an item from the wrong interface.
										if (salesDataInterfaceObj.ClassificationColumns.Contains(strObj))
										{
											if (tag == "Delete")
											{
												salesDataInterfaceObj.ClassificationColumns.Remove(strObj);
											}
											salesDataInterfaceObj.CallPropertyChanged(nameof(salesDataInterfaceObj.ClassificationColumns));

											// Climbs further (StackPanel, ItemsPresenter, its
											// logical Border parent, that Border's visual parent)
											// to reach the ItemsControl listing the interfaces,
											// and refreshes it so the edited column list is
											// redrawn.
											var tabItemPresenter = VisualTreeHelper.GetParent(stackPanelTabHeader);
											if (tabItemPresenter != null)
											{
												if (tabItemPresenter is ItemsPresenter itemsPresenter)
												{
													if (itemsPresenter.Parent is Border border)
													{
														DependencyObject grandparent = VisualTreeHelper.GetParent(border);
														if (grandparent != null)
														{
															if (grandparent is ItemsControl itemsControl)
															{
																itemsControl.Items.Refresh();
															}
														}
													}
												}
											}
										}
									}

								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Custom commands have two button layouts, told apart by what sits two visual levels above
		/// the button's StackPanel. A StackPanel there means the Delete/Insert buttons, and a
		/// ContentPresenter means the Up/Down buttons.
		/// </summary>
		private void Button_MoveSalesDataCustomCommand_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button)
			{
				Button button = sender as Button;
				if (button.Tag is string)
				{
					string tag = (string)button.Tag;
					if (tag == "Add" && button.DataContext is SalesDataInterfaceObj)
					{
						SalesDataInterfaceObj salesDataInterfaceObj = button.DataContext as SalesDataInterfaceObj;
						// "Add" appends a command with an empty second and third field. No refresh
						// is made here, unlike the classification-column handler.
						salesDataInterfaceObj.CustomCommands.Add(new StringStringStringObj(SpannerLanguage.Command, string.Empty, string.Empty));
					}
					else if (button.DataContext is StringStringStringObj)
					{
						StringStringStringObj strObj = button.DataContext as StringStringStringObj;
						if (button.Parent is StackPanel parent)
						{
							var stackPanelParent = VisualTreeHelper.GetParent(parent);
							if (stackPanelParent != null)
							{
								var screenGrandparent = VisualTreeHelper.GetParent(stackPanelParent);
								if (screenGrandparent != null && screenGrandparent is StackPanel stackPanelScreen)
								{
									if (stackPanelScreen.DataContext is SalesDataInterfaceObj salesDataInterfaceObj)
									{
										if (salesDataInterfaceObj.CustomCommands.Contains(strObj))
										{
											if (tag == "Delete")
											{
												salesDataInterfaceObj.CustomCommands.Remove(strObj);
											}
											else if (tag == "Insert")
											{
												// Insert puts a fresh blank command directly after
												// the clicked one. For example, clicking Insert on
												// index 2 places the new command at index 3 and
												// shifts the rest down.
												int index = salesDataInterfaceObj.CustomCommands.IndexOf(strObj);
												if (index > -1)
												{
													salesDataInterfaceObj.CustomCommands.Insert(index + 1, new StringStringStringObj(SpannerLanguage.Command, string.Empty, string.Empty));
												}
											}
										}
									}
								} 
								else if (screenGrandparent != null && screenGrandparent is ContentPresenter contentPresenter)
								{
									// In this layout the StackPanel one level above the
									// ContentPresenter carries the owning SalesDataInterfaceObj.
									var screenGreatGrandparent = VisualTreeHelper.GetParent(stackPanelParent);
									if (screenGreatGrandparent != null)
									{
										var tabItemPresenter = VisualTreeHelper.GetParent(screenGreatGrandparent);
										if (tabItemPresenter != null)
										{
											if (tabItemPresenter is StackPanel itemsPresenter)
											{
												var thisSalesDataInterface = itemsPresenter.DataContext as SalesDataInterfaceObj;
												if (thisSalesDataInterface != null)
												{
													int index = thisSalesDataInterface.CustomCommands.IndexOf(strObj);
													// Up at index 2 removes the item and reinserts it at
													// 1. Index 0 is left alone because it is already
													// first.
													if (tag == "Up" && index > 0)
													{
														thisSalesDataInterface.CustomCommands.Remove(strObj);
														thisSalesDataInterface.CustomCommands.Insert(index - 1, strObj);
													}
													else if (tag == "Down" && index > -1 && index < thisSalesDataInterface.CustomCommands.Count - 1)
													{
														thisSalesDataInterface.CustomCommands.Remove(strObj);
														thisSalesDataInterface.CustomCommands.Insert(index + 1, strObj);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds a field map with placeholder names and a scale factor of 1.0 to the product library
		/// bound to the button.
		/// </summary>
		private void Button_AddFieldMap_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button)
			{
				Button button = sender as Button;
				if (button.DataContext is ProductLibraryInterfaceObj)
				{
					ProductLibraryInterfaceObj productLibraryInterfaceObj = button.DataContext as ProductLibraryInterfaceObj;

					productLibraryInterfaceObj.FieldMaps.Add(new ProductLibraryInterfaceObj.ProductLibraryFieldObj()
					{
						LibraryName = SpannerLanguage.External + " " + SpannerLanguage.Description,
						SpannerName = "Spanner " + SpannerLanguage.Code,
						ScaleBy = 1.0
					});
				}
			}
		}

		private void Button_MoveFieldMap_Click(object sender, RoutedEventArgs e)
		{
			if(sender is Button)
			{
				Button button = sender as Button;
				if(button.Tag is string && button.DataContext is ProductLibraryInterfaceObj.ProductLibraryFieldObj)
				{
					string direction = (string)button.Tag;
					ProductLibraryInterfaceObj.ProductLibraryFieldObj fieldObj = button.DataContext as ProductLibraryInterfaceObj.ProductLibraryFieldObj;
					// The field map does not know its owner, so each product library is searched,
					// and the first one whose FieldMaps contains it is used. If none does, the
					// click does nothing.
					var ownerPLI = ProductLibraryInterfaces.FirstOrDefault(fn => fn.FieldMaps.Contains(fieldObj));
					if(ownerPLI != null)
					{
						int index = ownerPLI.FieldMaps.IndexOf(fieldObj);
						if(direction == "Up")
						{
							if(index > 0)
							{
								ownerPLI.FieldMaps.Remove(fieldObj);
								ownerPLI.FieldMaps.Insert(index - 1, fieldObj);
							}
						}
						else if(direction == "Down")
						{
							if (index < ownerPLI.FieldMaps.Count - 1)
							{
								ownerPLI.FieldMaps.Remove(fieldObj);
								ownerPLI.FieldMaps.Insert(index + 1, fieldObj);
							}
						}
						else if(direction == "Delete")
						{
							if (index > -1)
							{
								ownerPLI.FieldMaps.Remove(fieldObj);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Appends a placeholder command string to the product library bound to the button. The
		/// button's Tag is read but does not affect the result.
		/// </summary>
		private void Button_AddCustomCommand_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button)
			{
				Button button = sender as Button;
				if (button.Tag is string && button.DataContext is ProductLibraryInterfaceObj)
				{
					string direction = (string)button.Tag;
					ProductLibraryInterfaceObj pli = button.DataContext as ProductLibraryInterfaceObj;
					pli.CustomCommands.Add(SpannerLanguage.Command);
				}
			}
		}

		/// <summary>
		/// Product-library commands are plain strings, so the button's DataContext is the text
		/// itself. IndexOf and Remove both act on the first equal string, so when two commands
		/// share the same text, the first copy is the one moved or deleted.
		/// </summary>
		private void Button_MoveCustomCommand_Click(object sender, RoutedEventArgs e)
		{
			if(sender is Button)
			{
				Button button = sender as Button;
				if(button.Tag is string && button.Parent is StackPanel && button.DataContext is string)
				{
					string direction = (string)button.Tag;
					string cmd = (string)button.DataContext;
					var stackPanelFM = button.Parent as StackPanel;
					// The button may sit in a StackPanel nested inside another. In that case the
					// outer one is used as the start of the climb, so both layouts reach the same
					// ancestor two visual levels up.
					if(stackPanelFM.Parent is StackPanel)
					{
						stackPanelFM = stackPanelFM.Parent as StackPanel;
					}
					// Two visual levels above the starting StackPanel must be a StackPanel bound
					// to the ProductLibraryInterfaceObj. Otherwise nothing changes.
					var grandParent = VisualTreeHelper.GetParent(stackPanelFM);
					if(grandParent != null)
					{
						var greatGrandParent = VisualTreeHelper.GetParent(grandParent);
						if(greatGrandParent is StackPanel && (greatGrandParent as StackPanel).DataContext is ProductLibraryInterfaceObj)
						{
							ProductLibraryInterfaceObj pli = (greatGrandParent as StackPanel).DataContext as ProductLibraryInterfaceObj;
							int index = pli.CustomCommands.IndexOf(cmd);
							if (direction == "Up")
							{
								if (index > 0)
								{
									pli.CustomCommands.Remove(cmd);
									pli.CustomCommands.Insert(index - 1, cmd);
								}
							}
							else if (direction == "Down")
							{
								if (index > -1 && index < pli.CustomCommands.Count - 1)
								{
									pli.CustomCommands.Remove(cmd);
									pli.CustomCommands.Insert(index + 1, cmd);
								}
							}
							else if (direction == "Delete")
							{
								if (index > -1)
								{
									pli.CustomCommands.Remove(cmd);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens every Popup among the button's sibling elements whose Tag string equals the
		/// button's Tag, so one StackPanel can hold several popups, each tied to its own button.
		/// </summary>
		private void Button_OpenProductLibraryPopup_Click(object sender, RoutedEventArgs e)
		{
			if(sender is Button)
			{
				Button button = sender as Button;
				if(button.Tag is string && button.Parent is StackPanel)
				{
					string popUpTag = (string)button.Tag;
					foreach(var stackPaneElement in (button.Parent as StackPanel).Children.OfType<Popup>())
					{
						if(stackPaneElement.Tag != null && stackPaneElement.Tag is string && (string)stackPaneElement.Tag == popUpTag)
						{
							stackPaneElement.IsOpen = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the edited text back into the product library's CustomCommands list. The list
		/// holds plain strings, so the text box cannot change an element in place, and the row's
		/// position is used to pick which entry to replace.
		/// </summary>
		private void TextBox_ProductLibraryCustomCommand_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox)
			{
				TextBox textBox = sender as TextBox;

				if (textBox.Parent is StackPanel)
				{
					var productLibraryInterfaceSP = textBox.Parent as StackPanel;
					// Climbs from the text box's StackPanel to the item container
					// (greatGrandParent), then to the StackPanel bound to the product library,
					// then three more levels to the ItemsControl that generated the container.
					var greatGrandParent = VisualTreeHelper.GetParent(productLibraryInterfaceSP);
					if(greatGrandParent != null)
					{
						var globalGrandParent = VisualTreeHelper.GetParent(greatGrandParent);
						if (globalGrandParent != null && globalGrandParent is StackPanel && (globalGrandParent as StackPanel).DataContext is ProductLibraryInterfaceObj)
						{
							var plObj = (globalGrandParent as StackPanel).DataContext as ProductLibraryInterfaceObj;
							var superGrandParent = VisualTreeHelper.GetParent(globalGrandParent);
							if(superGrandParent != null)
							{
								var evenMoreSuperGrandParent = VisualTreeHelper.GetParent(superGrandParent);
								if(evenMoreSuperGrandParent != null)
								{
									var uberGrandParent = VisualTreeHelper.GetParent(evenMoreSuperGrandParent);
									if(uberGrandParent is ItemsControl)
									{
										// IndexFromContainer returns -1 when the container is not
										// one of this ItemsControl's generated items. The guard
										// skips the write in that case.
										int rIndex = (uberGrandParent as ItemsControl).ItemContainerGenerator.IndexFromContainer(greatGrandParent);
										if (rIndex > -1)
											plObj.CustomCommands[rIndex] = textBox.Text;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clones a sales-data interface by serialising it to a settings string and building a new
		/// object from that string. As a side effect the string is also left on the clipboard.
		/// </summary>
		private void Button_CloneSalesDataInterface_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button)
			{
				Button button = (Button)sender;
				if (button.DataContext is SalesDataInterfaceObj)
				{
					string settingsStr = (button.DataContext as SalesDataInterfaceObj).SettingsString();
					Clipboard.SetText(settingsStr);
					SalesDataInterfaceObj newInterface = new SalesDataInterfaceObj(settingsStr);

					int cloneCounter = 1;
					// Finds the smallest free numeric suffix. If "Sales_1" and "Sales_2" already
					// exist for a parsed name of "Sales", the counter stops at 3 and the clone is
					// named "Sales_3".
					while (SalesDataInterfaces.Any(fn => fn.Name == newInterface.Name + "_" + cloneCounter.ToString()))
						cloneCounter++;
					newInterface.Name += "_" + cloneCounter.ToString();
					SalesDataInterfaces.Add(newInterface);
				}
			}
		}

		/// <summary>
		/// Places the product library's settings string on the clipboard. Errors, such as a
		/// clipboard failure, are passed to SpannerApp.ProcessError.
		/// </summary>
		private void Button_ProductLibrarySettingsString_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					if (button.DataContext is ProductLibraryInterfaceObj)
					{
						string settingsStr = (button.DataContext as ProductLibraryInterfaceObj).SettingsString();
						Clipboard.SetText(settingsStr);
					}
				}
			}
			catch (Exception ex)
			{
				SpannerApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Appends a navigator entry built with its parameterless constructor.
		/// </summary>
		private void Button_AddProductNavigatorSales_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					ProductSalesDataNavigators.Add(new ProductNavigatorSalesDataObj());
				}
			}
			catch (Exception ex)
			{
				SpannerApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Moves or deletes a product navigator entry within ProductSalesDataNavigators. The entry
		/// is located by its own reference from the button's DataContext.
		/// </summary>
		private void Button_MoveProdNavDataEntry_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					if (button.Tag != null && button.Tag is string && button.DataContext is ProductNavigatorSalesDataObj)
					{
						string tag = (string)button.Tag;
						ProductNavigatorSalesDataObj navDataEntry = button.DataContext as ProductNavigatorSalesDataObj;
						int index = ProductSalesDataNavigators.IndexOf(navDataEntry);

						if (tag == "Up" && index > 0)
						{
							ProductSalesDataNavigators.Remove(navDataEntry);
							ProductSalesDataNavigators.Insert(index - 1, navDataEntry);
						}
						else if (tag == "Down" && index < ProductSalesDataNavigators.Count - 1)
						{
							ProductSalesDataNavigators.Remove(navDataEntry);
							ProductSalesDataNavigators.Insert(index + 1, navDataEntry);
						}
						else if (tag == "Delete" && index > -1 && ProductSalesDataNavigators.Count > 1)
						{
							ProductSalesDataNavigators.Remove(navDataEntry);
						}
					}
				}
			}
			catch (Exception ex)
			{
				SpannerApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Each position label is a three-string collection. The new one starts with "N" followed
		/// by a name and codes placeholder from the language strings.
		/// </summary>
		private void Button_AddPositionLabel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					PositionLabels.Add(new ObservableCollection<string>() { "N", SpannerLanguage.Labels + " " + SpannerLanguage.Name, SpannerLanguage.Labels + "." + SpannerLanguage.Codes });
				}
			}
			catch (Exception ex)
			{
				SpannerApp.ProcessError(ex);
			}
		}

		/// <summary>
		/// Opens the first Popup among the button's siblings. Unlike the product-library popup
		/// handler, no tag matching is done.
		/// </summary>
		private void Button_OpenAutomationPopup_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					AutomationObj automation = (AutomationObj)button.DataContext;
					int index = Automations.IndexOf(automation);
					if(button.Parent is StackPanel)
					{
						var popups = (button.Parent as StackPanel).Children.OfType<Popup>();
						if(popups.Count() > 0)
						{
							popups.First().IsOpen = true;
						}
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Moves or deletes an automation in the window's Automations list. Tags other than Up,
		/// Down and Delete fall through the switch with no change.
		/// </summary>
		private void Button_MoveAutomation_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					if (button.DataContext is AutomationObj && button.Tag != null && button.Tag is string)
					{
						AutomationObj automation = (AutomationObj)button.DataContext;
						int index = Automations.IndexOf(automation);
						switch ((string)button.Tag)
						{
							case "Up":
								if (index > 0)
								{
									Automations.Remove(automation);
									Automations.Insert(index - 1, automation);
								}
								break;
							case "Down":
								if (index > -1 && index < Automations.Count - 1)
								{
									Automations.Remove(automation);
									Automations.Insert(index + 1, automation);
								}
								break;
							case "Delete":
								if (index > -1)
								{
									Automations.Remove(automation);
								}
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Appends an automation whose name is the localised "New Automation" text.
		/// </summary>
		private void Button_AddAutomation_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Automations.Add(new AutomationObj(SpannerLanguage.New + " " + SpannerLanguage.Automation));
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Appends a blank action, with empty second and third fields, to the automation bound to
		/// the button.
		/// </summary>
		private void Button_AddAction_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					if(button.DataContext is AutomationObj)
					{
						(button.DataContext as AutomationObj).Actions.Add(new StringStringStringObj(SpannerLanguage.New + " " + SpannerLanguage.Action, string.Empty, string.Empty));
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		private void Button_MoveAction_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (sender is Button)
				{
					Button button = sender as Button;
					if (button.DataContext is StringStringStringObj && button.Tag != null && button.Tag is string)
					{
						StringStringStringObj actn = button.DataContext as StringStringStringObj;

						// An action does not reference its automation, so the first automation
						// whose Actions contains it is treated as the owner.
						if (Automations.Any(fn => fn.Actions.Contains(actn)))
						{
							var automation = Automations.First(fn => fn.Actions.Contains(actn));

							int index = automation.Actions.IndexOf(actn);
							switch ((string)button.Tag)
							{
								case "Up":
									if (index > 0)
									{
										automation.Actions.Remove(actn);
										automation.Actions.Insert(index - 1, actn);
									}
									break;
								case "Down":
									if (index > -1 && index < automation.Actions.Count - 1)
									{
										automation.Actions.Remove(actn);
										automation.Actions.Insert(index + 1, actn);
									}
									break;
								case "Delete":
									if (index > -1)
									{
										automation.Actions.Remove(actn);
									}
									break;
								// Insert places a new blank action immediately after the clicked
								// one, at index + 1.
								case "Insert":
									automation.Actions.Insert(index + 1, new StringStringStringObj(SpannerLanguage.New + " " + SpannerLanguage.Action, string.Empty, string.Empty));
									break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Copies the bound automation's settings string to the clipboard. Paired with the paste
		/// handler below, this lets an automation be duplicated or moved between lists.
		/// </summary>
		private void Button_CopyAutomationSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button ? button = sender as Button;
				if(button != null)
				{
					AutomationObj automationObj = (button as Button).DataContext as AutomationObj;
					if(automationObj != null)
					{
						Clipboard.SetText(automationObj.SettingsString());
					}
				}
			}
			catch
			{

			}
		}

		private void Button_PasteAutomationSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button ? button = sender as Button;
				if (button != null)
				{
					AutomationObj automationObj = (button as Button).DataContext as AutomationObj;
					if (automationObj != null)
					{
						// The pasted automation is built from the clipboard text and inserted
						// directly after the automation whose button was clicked.
						int index = Automations.IndexOf(automationObj);
						// Only text content is read. When the clipboard holds no text, nothing is
						// created.
						if(Clipboard.ContainsText())
						{
							AutomationObj copiedAutomation = new AutomationObj(Clipboard.GetText());
							Automations.Insert(index + 1, copiedAutomation);
						}
					}
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Normalises a tax field when it loses focus. Text that parses as a double under the
		/// current culture is rewritten in its default formatting, so "5.50" becomes "5.5".
		/// Anything unparseable is cleared to an empty string.
		/// </summary>
		private void TextBox_PSATax_LostFocus(object sender, RoutedEventArgs e)
		{
			if(sender is TextBox)
			{
				TextBox textBox = sender as TextBox;
				double number;
				if(double.TryParse(textBox.Text, out number))
				{
					textBox.Text = number.ToString();
				}
				else
				{
					textBox.Text = string.Empty;
				}
			}
		}

		private void Button_AddPSADataExport_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if(button != null)
				{
					// The target list comes from the button's Tag rather than its DataContext,
					// which lets one handler serve each PSA export list. New rows start with a
					// measure-code label and the values "0" and "1".
					ObservableCollection<StringStringStringObj> psaDataExport = button.Tag as ObservableCollection<StringStringStringObj>;
					if( psaDataExport != null)
					{
						psaDataExport.Add(new StringStringStringObj(SpannerLanguage.Measure + SpannerLanguage.Code, "0", "1"));
					}
				}
			}
			catch
			{

			}
		}

		private void Button_DeletePSADataExport_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if (button != null)
				{
					StringStringStringObj obj = button.DataContext as StringStringStringObj;
					if(obj != null)
					{
						// The clicked row does not know which PSA list holds it, so the five lists
						// are searched in this order. Only the first list that contains it loses
						// the row, because the loop breaks after one removal.
						List<ObservableCollection<StringStringStringObj>> dataLists = new List<ObservableCollection<StringStringStringObj>>();
						dataLists.Add(PSAPriceData);
						dataLists.Add(PSACostData);
						dataLists.Add(PSATaxData);
						dataLists.Add(PSAMovementData);
						dataLists.Add(PSAShareData);

						foreach(var dataList in dataLists)
						{
							if(dataList.Contains(obj))
							{
								dataList.Remove(obj);
								break;
							}
						}
					}
				}
			}
			catch
			{

			}
		}

		private void Button_MovePSADataExportItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if (button != null)
				{
					StringStringStringObj obj = button.DataContext as StringStringStringObj;
					if (obj != null)
					{
						string command = button.Tag as string;
						if(command != null)
						{
							List<ObservableCollection<StringStringStringObj>> dataLists = new List<ObservableCollection<StringStringStringObj>>();
							dataLists.Add(PSAPriceData);
							dataLists.Add(PSACostData);
							dataLists.Add(PSATaxData);
							dataLists.Add(PSAMovementData);
							dataLists.Add(PSAShareData);

							// Here the loop does not break, so each of the five lists that
							// contains the row has it moved. Tags other than Up and Down leave
							// every list unchanged.
							foreach (var dataList in dataLists)
							{
								if(dataList.Contains(obj))
								{
									int index = dataList.IndexOf(obj);
									switch(command)
									{
										case "Up":
											if (index > 0)
											{
												dataList.Remove(obj);
												dataList.Insert(index - 1, obj);
											}
											break;
										case "Down":
											// Index is at least 0 here because Contains was
											// checked first. The bound stops the last row from
											// moving past the end.
											if(index < dataList.Count - 1)
											{
												dataList.Remove(obj);
												dataList.Insert(index + 1, obj);
											}
											break;
									}
								}
							}
						}
					}
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Opens the first Popup among the button's StackPanel siblings. Nothing happens when the
		/// parent is not a StackPanel or holds no popup.
		/// </summary>
		private void Button_OpenClassMapPopup_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if(button != null && button.Parent != null)
				{
					StackPanel parentPanel = button.Parent as StackPanel;
					if(parentPanel != null)
					{
						List<Popup> popups = parentPanel.Children.OfType<Popup>().ToList();
						if(popups.Count > 0)
						{
							popups.First().IsOpen = true;
						}
					}
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Adds a classification map with a placeholder export name, "Allocate" as its second
		/// value, and an empty pair list ready to be filled in.
		/// </summary>
		private void Button_AddClassMap_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Button button = sender as Button;
				if (button != null)
				{
					PSAExportClassificationsMap.Add(new StringStringObsStringString() { S1 = SpannerLanguage.Export + SpannerLanguage.Map + SpannerLanguage.Name, S2 = "Allocate", StringStrings = new ObservableCollection<StringStringObj>() });
				}
			}
			catch
			{

			}
		}
    }
}
