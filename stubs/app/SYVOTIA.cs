/*
 * Stand-in for the app that the payload installs as SYVOTIA.exe: a window whose title names the
 * folder it runs from. Built with `mcs -target:winexe -r:System.Windows.Forms.dll` into src/payload.zip.
 */
using System;
using System.Windows.Forms;

static class App{
 [STAThread] static void Main(){Application.Run(new Form{Text="SYVOTIA "+AppDomain.CurrentDomain.BaseDirectory});}
}
