/*
 * Writes the lines of every logger it creates into one text file per local day in the given
 * folder, and deletes matching files last written more than seven days ago when it is constructed.
 * Each category logger formats a line and hands it to the provider, whose single lock serialises
 * the appends so that concurrent writers never interleave.
 */
using System.IO;
using System.Text;

using Microsoft.Extensions.Logging;

namespace Selvinor.Crm.App.Services;

/// <summary>
/// Petit fournisseur de journal fichier : un fichier par jour, conservé sept jours,
/// avec seulement ce que logguent les couches.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dossier;
    private readonly object _gate = new();

    public FileLoggerProvider(string dossier)
    {
        _dossier = dossier;
        Directory.CreateDirectory(dossier);

        // Rotation paresseuse : on supprime les fichiers plus vieux que sept jours.
        foreach (var fichier in Directory.EnumerateFiles(dossier, "selvinor-*.log"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(fichier) < DateTime.UtcNow.AddDays(-7))
                {
                    File.Delete(fichier);
                }
            }
            catch
            {
                // Un fichier verrouillé n'est pas une raison de rater le démarrage.
            }
        }
    }

    public ILogger CreateLogger(string categoryName) =>
        new FileLogger(this, categoryName);

    internal void Ecrire(string ligne)
    {
        lock (_gate)
        {
            try
            {
                // The file name is rebuilt from local time on each write, so the first line after
                // midnight goes to a new file without any timer.
                var fichier = Path.Combine(_dossier, $"selvinor-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(fichier, ligne + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // La journalisation ne doit jamais faire planter l'application.
            }
        }
    }

    public void Dispose()
    {
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _categorie;

        public FileLogger(FileLoggerProvider provider, string categorie)
        {
            _provider = provider;
            _categorie = categorie;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Trace sits below Debug, so only Trace messages are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Keeps the text after the last dot, e.g. A.B.SessionService becomes SessionService.
            var categorie = _categorie.Contains('.')
                ? _categorie[(_categorie.LastIndexOf('.') + 1)..]
                : _categorie;

            // The level label is the first four letters of the enum name in upper case, e.g.
            // Information gives INFO and Warning gives WARN.
            var ligne = $"{DateTime.Now:HH:mm:ss.fff} {logLevel.ToString()[..4].ToUpperInvariant()} [{categorie}] {formatter(state, exception)}";
            if (exception is not null)
            {
                // Only the exception type and message go on an indented second line; no stack
                // trace is written.
                ligne += Environment.NewLine + "    " + exception.GetType().Name + ": " + exception.Message;
            }

            _provider.Ecrire(ligne);
        }
    }
}
