/*
 * Runs the update manager as a Windows service, or directly from a console when the process is
 * interactive. Starting creates a new UpdateManager and stopping disposes it, so OnStop expects
 * OnStart to have run first.
 */
using System;
using System.ServiceProcess;
using AvSrvEngine;

namespace UpdaterSvc
{
    public class AvUpdateSvc : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private UpdateManager _manager;

        public AvUpdateSvc()
        {
            InitializeComponent();
        }

        private static void Main(string[] args)
        {
            var service = new AvUpdateSvc();
            // In interactive mode, OnStart and OnStop are called directly, and the manager stays
            // alive until Enter is pressed.
            if (Environment.UserInteractive)
            {
                AvServiceEng.Log.Write("INITIALIZING SERVICE", false);

                service.OnStart(args);
                AvServiceEng.Log.Write("READY", false);

                ConsoleKeyInfo key;
                do
                {
                    // Passing true keeps typed keys off the screen, and every key other than Enter
                    // is ignored.
                    key = Console.ReadKey(true);
                } while (key.Key != ConsoleKey.Enter);

                service.OnStop();
            }
            else
            {
                Run(service);
            }
        }

        protected override void OnStart(string[] args)
        {
            _manager = new UpdateManager();
        }

        protected override void OnStop()
        {
            _manager.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "Antivirus update";
        }
    }
}
