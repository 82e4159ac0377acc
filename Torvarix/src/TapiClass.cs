using System;

namespace Torvarix
{
    /// <summary>
    /// Carries the TapiCom instance a call action refers to; the reference given is stored as is,
    /// including null.
    /// </summary>
    public class CallProcessTapiActionEventArgs : EventArgs
    {
        #region "Private Data Members"
        private TapiSocket.TapiCom _tapiComObj;
        #endregion

        #region "New Events"
        public CallProcessTapiActionEventArgs(TapiSocket.TapiCom tapicomobj)
        {
            try
            {
                this._tapiComObj = tapicomobj;
            }
            catch (Exception)
            {

            }

        }
        #endregion

        #region "Properties"
        public TapiSocket.TapiCom TapiComObj
        {
            get
            {
                try
                {
                    return _tapiComObj;
                }
                catch (Exception)
                {
                    return default(TapiSocket.TapiCom);
                }

            }

        }
        #endregion

    }

    public class WriteSocketMsgEventArgs : System.EventArgs
    {
        #region "Properties"

        /// <summary>
        ///     Liest/schreibt den Wert der Eigenschaft 'Message'.
        /// </summary>
        public string Message
        {
            get;
            // Set only by the constructor, so every listener sees the same text; a null msg is
            // kept as null.
            private set;
        }

        #endregion

        #region "Constructor"

        public WriteSocketMsgEventArgs(string msg)
        {
            Message = msg;
        }

        #endregion 
    }

    /// <summary>
    /// Same shape as TimerCall, but its nested TickEventHandler is a separate delegate type, so a
    /// delegate instance of one cannot be assigned to the other's event.
    /// </summary>
    public class TimerEvent
    {
        #region &quot;EventOverhead&quot;

        /// <summary>
        ///     This delegate is used to pass this event.
        /// </summary>
        /// <param name="source">The sender of this event.</param>
        public delegate void TickEventHandler(object source, System.EventArgs e);
        #region EventHandler for Tick

        /// <summary>
        ///     Raised as soon as the period is finished.
        /// </summary>
        public event TickEventHandler Tick;

        #endregion
        #endregion
        #region TimerTick

        /// <summary>
        ///     This method is called as soon as the period is finished.
        /// </summary>
        /// <param name="stateInfo">The information out of the timer.</param>
        public void TimerTick(object stateInfo)
        {
            // The signature matches System.Threading.TimerCallback, so a timer can call this
            // directly; stateInfo is ignored. Without subscribers nothing happens.
            if (this.Tick != null)
            {
                this.Tick(this, new System.EventArgs());
            }
        }
        #endregion
    }

    /// <summary>
    ///     This class raises the Tick event as soon as a timer period is finished.
    /// </summary>
    public class TimerCall
    {
        #region &quot;EventOverhead&quot;

        /// <summary>
        ///     This delegate is used to pass this event.
        /// </summary>
        /// <param name="source">The sender of this event.</param>
        public delegate void TickEventHandler(object source, System.EventArgs e);
        #region EventHandler for Tick

        /// <summary>
        ///     Raised as soon as the period is finished.
        /// </summary>
        public event TickEventHandler Tick;

        #endregion
        #endregion
        #region TimerTick

        /// <summary>
        ///     This method is called as soon as the period is finished.
        /// </summary>
        /// <param name="stateInfo">The information out of the timer.</param>
        public void TimerTick(object stateInfo)
        {
            // The signature matches System.Threading.TimerCallback, so this method can be handed
            // to a timer directly; stateInfo is not read. With no subscribers the tick is dropped
            // and nothing is raised.
            if (this.Tick != null)
            {
                this.Tick(this, new System.EventArgs());
            }
        }
        #endregion
    }

}
