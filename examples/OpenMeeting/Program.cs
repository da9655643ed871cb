/*
 * Starts a WPF application whose only window is a MeetingWindow opened on the meeting URL from the
 * first argument.
 */
using System;
using System.Windows;
using LanviTro.Chat.Desktop;

namespace OpenMeeting;

internal static class Program
{
    // Usage: OpenMeeting <meeting URL> [profile folder]
    [STAThread]
    private static void Main(string[] args)
    {
        // Without a second argument, an empty folder string is passed instead.
        var profileFolder = args.Length > 1 ? args[1] : "";
        new Application().Run(new MeetingWindow(args[0], profileFolder, "OpenMeeting"));
    }
}
