using System;

namespace Torvarix
{
    /// <summary>
    /// EventArgs für Schreiben in Registry
    /// </summary>
    public class WriteErrorMsgEventArgs : EventArgs
    {
        // Initialisiert Felder die Ereignisdaten enthalten
        private string _errorMessage;

        // Konstruktor zum Initialisieren der Ereignisdaten
        public WriteErrorMsgEventArgs(string msg)
        {
            // The message is stored as given; null is accepted and passed on unchanged to the
            // event handlers.
            _errorMessage = msg;
        }

        // Eigenschaft zum Abrufen der Fehlermeldung die geschrieben werden soll
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }
    }


}
