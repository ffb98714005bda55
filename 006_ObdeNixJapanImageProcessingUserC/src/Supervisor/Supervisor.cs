/*
 * Gives one lazily created Supervisor through Instance, and its constructor calls Start, which
 * creates a Thread whose entry point is Run.
 */
using System.Threading;

namespace ObdeNix.Japan.ImageProcessing.UserControls.Supervisor
{
    public class Supervisor
    {
        /// <summary>
        /// Set on the first read of Instance.
        /// </summary>
        private static Supervisor _instance = null;

        public static Supervisor Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Supervisor();
                }
                return _instance;
            }
        }

        public Supervisor()
        {
            Start();
        }

        private void Start()
        {
            Thread thread = new Thread(Run);
        }

        private void Run()
        {

        }
    }
}
