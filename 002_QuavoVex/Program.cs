/*
 * Starts the Windows Forms loop with FormEnvioNF as main window.
 */
using System;
using System.Windows.Forms;

namespace QuavoVex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new FormEnvioNF());
        }
    }
}
