using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DentalHelperLib.PlanningReport.Interfaces;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.PageContent
{
    /// <summary>
    /// Legal information page: blocks of (caption, text) pairs under one header.
    /// </summary>
    public partial class LegalInformationPageContent : UserControl, IContentInfo
    {
        public LegalInformationPageContent(string header, List<List<Tuple<string, string>>> legalInformations)
        {
            ContentInformation = header;
            LegalInformations = legalInformations;
            DataContext = this;
            InitializeComponent();
        }

        public List<List<Tuple<string, string>>> LegalInformations { get; }

        #region IContentInfo members
        public string ContentInformation { get; set; }
        #endregion IContentInfo members
    }
}
