/*
 * Wraps the native key module driver. Constructing an instance initializes the module, and
 * disposing or finalizing it terminates the module once per instance. The callback property
 * registers a managed delegate that the driver calls with (key, action, param) triples. The other
 * imports expose device status, LED and enable controls as static calls.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyControl
{
    public class KeyModuleWrapper : IDisposable
    {
        protected bool    disposed;

        [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        protected static extern bool InitKeyModule();
        [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        protected static extern bool TermKeyModule();

        public delegate void	KeyModuleCallBack(uint key, uint action, uint param);
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        protected static extern bool 	RegisterCallBack(KeyModuleCallBack callBack);

	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern uint	GetDeviceStatus();
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern bool	RefreshLEDState();
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern bool	GetLEDState(uint led);
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern bool	EnableButton(uint button, bool enable);
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern bool	EnableRotate(bool enable);
	    [DllImport("Agilent.B1500.KeyControl.KeyModuleDriver.dll")]
        public static extern bool	SetLEDOn(uint led, bool on);

        /// <summary>
        /// Static, so the delegate stays reachable while the driver holds its marshalled function
        /// pointer. One value is shared by every instance, so setting OnCalledBack on any instance
        /// replaces it.
        /// </summary>
        static protected KeyModuleCallBack callBack = null;

        public KeyModuleCallBack OnCalledBack
        {
            get
            {
                return  callBack;
            }
            set
            {
                // Registers with the driver first, then stores the same delegate so that it is
                // kept alive.
                RegisterCallBack(value);
                callBack = value;
            }
        }
        
        public KeyModuleWrapper()
        { 
            InitKeyModule();
            disposed = false;
        }
        ~KeyModuleWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the explicit path and the finalizer path call TermKeyModule, since disposing is not
        /// consulted. The flag limits the call to once per instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                TermKeyModule();
                disposed = true;
            }
        }
    }
}
