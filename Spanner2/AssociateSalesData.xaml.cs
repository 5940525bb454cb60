/*
 * Shows a dialog for assigning each planogram in a document to an outlet and a channel, picked
 * from the document's outlet names, and shows per-outlet sales totals and assignment counts.
 * Outlet rows hold the name, the formatted total for the selected measure and time block, and a
 * "outlet count, channel count" text. Planogram rows are edited copies holding the name, the
 * outlet and the channel. Totals are filled one outlet per idle dispatcher callback, and counts
 * are recomputed through a dirty flag. On accept, differences between the copies and the real
 * planograms are turned into change tuples and a DoingObj for the caller to read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static System.Math;

namespace Spanner2
{
    public partial class AssociateSalesData : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Work queue of outlet rows still waiting for their total; SumAnOutlet takes one from the
        /// front per idle callback, and clearing it ends the chain.
        /// </summary>
        private List<StringStringStringObj> sumOutlets;
        private MeasureObj selectedMeasure;
        private int timeIndex;
        private StringStringStringObj selectedOutlet;
        /// <summary>
        /// Dirty flag for the counts: handlers set it before scheduling CalculateOutletPlanNumbers,
        /// so however many callbacks are queued, only the first one after a change does the work
        /// and the rest return at once.
        /// </summary>
        private bool calcCount;

        /// <summary>
        /// Each tuple is (planogram, property name, old index, new index), filled by GetChanges
        /// when the dialog is accepted and read by the caller afterwards.
        /// </summary>
        public List<System.Tuple<PlanogramObj, string, object, object>> changes;
        public DoingObj doing;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter can call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Public entry point so code outside the window can raise a change notification for any
        /// named property.
        /// </summary>
        public void CallPropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public DocumentObj Doc { get; set; }

        /// <summary>
        /// Rows bound to the outlet list: String1 is the outlet name, String2 the formatted total
        /// and String3 the "outlet count, channel count" text.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<StringStringStringObj> Outlets { get; set; }
        /// <summary>
        /// Rows bound to the planogram grid: String1 is the name, String2 the assigned outlet and
        /// String3 the assigned channel; edits stay here until GetChanges compares them.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<StringStringStringObj> Planograms { get; set; }

        public MeasureObj SelectedMeasure
        {
            get { return selectedMeasure; }
            // Changing the measure restarts the background totals for every outlet.
            set { selectedMeasure = value; SumSelectedMeasure(); }
        }

        /// <summary>
        /// Picks which of the four time blocks per outlet the totals read; it starts at 1 and, like
        /// the measure, restarts the totals when set.
        /// </summary>
        public int TimeIndex { get => timeIndex; set { timeIndex = value; SumSelectedMeasure(); } }

        public StringStringStringObj SelectedOutlet { get => selectedOutlet;
            set { selectedOutlet = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The document must have at least one outlet and one measure, since First and Measures[0]
        /// throw on empty collections.
        /// </summary>
        public AssociateSalesData(DocumentObj doc)
        {
            InitializeComponent();

            changes = new List<System.Tuple<PlanogramObj, string, object, object>>();
            timeIndex = 1;

            Doc = doc;

            Outlets = new System.Collections.ObjectModel.ObservableCollection<StringStringStringObj>();
            foreach (string str in doc.Outlets) { Outlets.Add(new StringStringStringObj(str, string.Empty, string.Empty)); }
            // Set through the field, not the property, so no change notification is raised before
            // the DataContext exists.
            selectedOutlet = Outlets.First();

            Planograms = new System.Collections.ObjectModel.ObservableCollection<StringStringStringObj>();

            foreach (PlanogramObj p in doc.Planograms)
            {
                Planograms.Add(new StringStringStringObj(p.Name, p.SelectedOutlet, p.SelectedChannel));
            }

            calcCount = true;
            // Runs synchronously here so the counts are filled before the window first shows.
            CalculateOutletPlanNumbers();

            // Going through the property starts the first round of background totals.
            SelectedMeasure = doc.Measures[0];
            
            this.DataContext = this;
        }

        /// <summary>
        /// Fills each outlet row's String3 with how many planogram rows name it as outlet and how
        /// many name it as channel; for example, two rows with outlet "A" and one with channel "A"
        /// give "2, 1".
        /// </summary>
        private void CalculateOutletPlanNumbers()
        {
            if (calcCount)
            {
                // Counts come from the edited rows in Planograms, so the numbers reflect the
                // current, not yet accepted, assignments.
                var groundOutletCount = Planograms.GroupBy(pln => pln.String2)
                    .Select(fn => new { ou = fn.Key, cnt = fn.Count() }).ToList();

                // GroupJoin keeps every outlet, and an outlet with no matching group sums to 0, so
                // its text is reset rather than left stale.
                Outlets.GroupJoin(groundOutletCount, ou => ou.String1, pc => pc.ou, (ou, pc) =>
                new { ou, pc = pc.Sum(p => p.cnt) }).ToList().ForEach(fn => 
                {
                    fn.ou.String3 = fn.pc.ToString();
                });

                var channelOutletCount = Planograms.GroupBy(pln => pln.String3)
                    .Select(fn => new { ou = fn.Key, cnt = fn.Count() }).ToList();

                Outlets.GroupJoin(channelOutletCount, ou => ou.String1, pc => pc.ou, (ou, pc) =>
                new { ou, pc = pc.Sum(p => p.cnt) }).ToList().ForEach(fn =>
                {
                    // Appended to the text written by the first pass, so the two passes must run
                    // in this order.
                    fn.ou.String3 += ", " + fn.pc.ToString();
                });

                calcCount = false;
            }
        }

        /// <summary>
        /// Replaces the work queue with every outlet row and schedules the first SumAnOutlet at
        /// idle priority so the UI stays responsive while totals are computed.
        /// </summary>
        private void SumSelectedMeasure()
        {
            try
            {
                sumOutlets = new List<StringStringStringObj>();

                sumOutlets.AddRange(Outlets);

                //Set workers to start background sum calculations
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { SumAnOutlet(); });
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Takes the first queued outlet, sums the selected measure across all products for it,
        /// writes the formatted result to String2, and reschedules itself while rows remain.
        /// </summary>
        private void SumAnOutlet()
        {
            try
            {
                if (sumOutlets != null && sumOutlets.Count > 0)
                {
                    StringStringStringObj sgs = sumOutlets[0];

                    sumOutlets.RemoveAt(0);

                    int loop = Doc.Outlets.IndexOf(sgs.String1);

                    // An outlet row whose name is not in the document's outlet list is dropped
                    // from the queue without a total.
                    if (loop >= 0)
                    {
                        // Sales appear to be laid out per outlet as four time blocks of one value
                        // per measure, so with 3 measures, outlet index 2, timeIndex 1 and the
                        // first measure this gives 3*2*4 + 1*3 + 0 = 27.
                        int indx = Doc.Measures.Count * loop * 4 + timeIndex * Doc.Measures.Count + Doc.Measures.IndexOf(selectedMeasure);

                        double mTotal = Doc.Products.Sum(pr => { return pr.Sales[indx]; });

                        sgs.String2 = selectedMeasure.SelectedNumberFormat.ValueString(mTotal);
                    }

                    if (sumOutlets.Count > 0)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { SumAnOutlet(); });
                    }
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            try
            {
                // Only on screens wider than 1000 pixels: the window spans the width less 100
                // pixels on each side, and its height grows 20 pixels per planogram.
                if (SystemParameters.PrimaryScreenWidth > 1000)
                {
                    this.Left = 100; this.Width = SystemParameters.PrimaryScreenWidth - 200;

                    if(Planograms.Count < 12)
                    {
                        // Fewer than 12 planograms: 5 give 200 + 100 = 300, raised to the 350
                        // minimum.
                        this.Height = Max(350, (200 + ((20)*Planograms.Count)));
                    }
                    else if(SystemParameters.PrimaryScreenHeight > 550)
                    {
                        // Twelve or more: 20 planograms on a 1080-pixel screen give Min(600, 980)
                        // = 600, so the height never exceeds the screen less 100.
                        this.Height = Min(200 + ((20) * Planograms.Count), SystemParameters.PrimaryScreenHeight - 100);
                    }

                    // Centres vertically using whatever height was chosen above, including the
                    // unchanged height when neither branch ran.
                    this.Top = (SystemParameters.PrimaryScreenHeight - this.Height)/2;
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Emptying the queue makes any pending SumAnOutlet callback find nothing to do.
                sumOutlets.Clear();
                DialogResult = false;
                Close();
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Pairs each edited row with the real planogram of the same name and records a change only
        /// where the outlet or channel differs; new values are stored as indexes into the
        /// document's outlet list, so a cleared name gives -1.
        /// </summary>
        private void GetChanges()
        {
            try
            {
                foreach(var planObj in Planograms.Join(Doc.Planograms, sss => sss.String1, pln => pln.Name, (sss, pln)=> 
                new
                {
                    sss = sss, pln = pln
                }))
                {
                    if (planObj.sss.String2 != planObj.pln.SelectedOutlet)
                    {
                        changes.Add(new System.Tuple<PlanogramObj, string, object, object>(planObj.pln, "SelectedOutletIndex",
                            planObj.pln.SelectedOutletIndex, planObj.pln.Doc.Outlets.IndexOf(planObj.sss.String2)));
                    }

                    if (planObj.sss.String3 != planObj.pln.SelectedChannel)
                    {
                        changes.Add(new System.Tuple<PlanogramObj, string, object, object>(planObj.pln, "SelectedChannelIndex",
                            planObj.pln.SelectedChannelIndex, planObj.pln.Doc.Outlets.IndexOf(planObj.sss.String3)));
                    }
                }

                // The caller gets a DoingObj only when something changed; otherwise doing stays
                // null.
                if (changes.Count > 0)
                {
                    doing = new DoingObj(MainWindow.SharedApp.SelectedDocument)
                    { doingAction = "Planograms Details", referenceObject1 = changes };
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stops background totals before the changes are read and the window closes.
                sumOutlets.Clear();
                //Establish changes
                GetChanges();
                DialogResult = true;
                Close();
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Escape cancels the same way as the red cross.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    sumOutlets.Clear();
                    DialogResult = false;
                    Close();
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        private void StackPanel_SetSelectedOutlet_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if(sender is System.Windows.Controls.StackPanel ctr)
                {
                    // Skipping the same row avoids a needless change notification.
                    if(ctr.DataContext is StringStringStringObj sgs && selectedOutlet != sgs)
                    {
                        SelectedOutlet = sgs;
                    }
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Tag "Outlet" edits the row's outlet and any other tag its channel; checking assigns the
        /// selected outlet, while unchecking clears the value only if it is the selected outlet, so
        /// a row assigned elsewhere keeps its value.
        /// </summary>
        private void CheckBox_IsOutlet_Checking(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is System.Windows.Controls.CheckBox chBx)
                {
                    if (chBx.DataContext is StringStringStringObj sgs)
                    {
                        if(chBx.Tag is string tg)
                        {
                            if(tg == "Outlet")
                            {
                                if (chBx.IsChecked == true)
                                {
                                    if (sgs.String2 != selectedOutlet.String1) { sgs.String2 = selectedOutlet.String1; }
                                }
                                else if (sgs.String2 == selectedOutlet.String1) { sgs.String2 = string.Empty; }
                            }
                            else
                            {
                                if (chBx.IsChecked == true)
                                {
                                    if (sgs.String3 != selectedOutlet.String1) { sgs.String3 = selectedOutlet.String1; }
                                }
                                else if (sgs.String3 == selectedOutlet.String1) { sgs.String3 = string.Empty; }
                            }

                            // Counts are refreshed after any checkbox change under the dirty flag,
                            // so rapid clicks share one recalculation.
                            calcCount = true;
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { CalculateOutletPlanNumbers(); });
                        }
                    }
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Bulk assigns or clears the outlet or channel of every planogram row using the selected
        /// outlet, chosen by the button's tag.
        /// </summary>
        private void JellyButton_OutletsSelecting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is JellyButton btn)
                {
                    if (btn.Tag is string tg)
                    {
                        switch (tg)
                        {
                            case "Select Outlets":
                                {
                                    foreach (StringStringStringObj sgs in Planograms)
                                    {
                                        sgs.String2 = selectedOutlet.String1;
                                    }
                                    break;
                                }
                            case "Deselect Outlets":
                                {
                                    foreach (StringStringStringObj sgs in Planograms)
                                    {
                                        sgs.String2 = string.Empty;
                                    }
                                    break;
                                }
                            case "Select Channels":
                                {
                                    foreach (StringStringStringObj sgs in Planograms)
                                    {
                                        sgs.String3 = selectedOutlet.String1;
                                    }
                                    break;
                                }
                            case "Deselect Channels":
                                {
                                    foreach (StringStringStringObj sgs in Planograms)
                                    {
                                        sgs.String3 = string.Empty;
                                    }
                                    break;
                                }
                            default: break;
                        }

                        // Counts are marked dirty even for an unrecognised tag.
                        calcCount = true;
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { CalculateOutletPlanNumbers(); });
                    }
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// Reads the tag and the outlet from the item the click came from, and sets either every
        /// planogram's outlet or every planogram's channel to that outlet.
        /// </summary>
        private void MenuItem_SetAllPlanogramsTo_Click(object sender, RoutedEventArgs e)
        {
            if(e.OriginalSource is System.Windows.Controls.MenuItem mn)
            {
                if(mn.Tag is string)
                {
                    if(mn.DataContext is StringStringStringObj sgs)
                    {
                        if(mn.Tag as string == "Outlet")
                        {
                            foreach (StringStringStringObj sgsPln in Planograms) { sgsPln.String2 = sgs.String1; }
                        }
                        else
                        {
                            foreach (StringStringStringObj sgsPln in Planograms) { sgsPln.String3 = sgs.String1; }
                        }                        
                    }
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                calcCount = true;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { CalculateOutletPlanNumbers(); });
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }

        /// <summary>
        /// The tag comes from the menu that holds the handler, while the outlet comes from the
        /// clicked submenu item, so one handler serves every outlet entry beneath the menu.
        /// </summary>
        private void MenuItem_SetOutlet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(sender is System.Windows.Controls.MenuItem mns)
                {
                    if(mns.Tag is string)
                    {
                        if(e.OriginalSource is System.Windows.Controls.MenuItem mne)
                        {
                            if(mne.DataContext is StringStringStringObj sgs)
                            {
                                foreach(StringStringStringObj stsgPln in Planograms)
                                {
                                    if(mns.Tag as string == "Outlet") {stsgPln.String2 = sgs.String1; }
                                    else {stsgPln.String3 = sgs.String1; }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception err) { MainWindow.SharedApp.ProcessError(err); }
        }
    }
}
