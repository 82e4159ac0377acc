namespace CrmTapiManager
{
    /// <summary>
    /// Connection data for available popups in client application
    /// </summary>
    public struct Popupdaten
    {
        /// <summary>
        /// Per-client popup settings.
        /// </summary>
        public int popuptimeout;
        public int incallmax;
        public bool fuzzysearch;
        public int openphonecall;
        /// <summary>
        /// Height and width are passed separately here, not as a PopupSize.
        /// </summary>
        public int popupheight;
        public int popupwidth;
        public int popupposition;
        public bool openphonecallatconnect;
        public bool openphonecallanddataset;
        public int createNewDataset;
    }
}
