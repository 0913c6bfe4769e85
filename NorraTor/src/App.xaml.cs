/*
 * Sends the calling library's log output to a daily rolling Serilog file in the user's app-data
 * folder, then shows an error dialog for unhandled exceptions. Logging is set up before the
 * exception handlers are attached, and LogFilePath exposes the base log path.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using SIPSorcery;

namespace NorraTor;

public partial class App : Application
{
    public static string LogFilePath { get; private set; } = string.Empty;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ConfigureLogging();

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Unlike the dispatcher handler, this one cannot mark the exception handled. A
        // non-Exception object shows an empty message.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "Error inesperado: " + (args.ExceptionObject as Exception)?.Message,
                "NorraTor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        };
    }

    private static void ConfigureLogging()
    {
        var logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NorraTor");
        Directory.CreateDirectory(logFolder);
        // With daily rolling, Serilog adds a date to this base name, so the exact file may never
        // exist.
        LogFilePath = Path.Combine(logFolder, "sipsorcery.log");

        var serilogLogger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                LogFilePath,
                outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 5)
            .CreateLogger();

        // Routes the library's Debug-and-above messages to the file.
        LogFactory.Set(new SerilogLoggerFactory(serilogLogger));
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "Error inesperado: " + e.Exception.Message,
            "NorraTor",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Keeps the app running instead of shutting down.
        e.Handled = true;
    }
}
