/*
 * Sets the questionnaires grid's first column header to "Segment" above a line giving the selected
 * document's stratifier count.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using static Spanner2.MainWindow;

namespace Spanner2
{
    public partial class MainWindow
    {
        private void SetQuestionnairesHeaderText() => DataGrid_Questionnaires.Columns[0].Header = "Segment\r\n(of " + SpannerApp.SelectedDocument.Stratifiers.Count() + ")";
    }
}
