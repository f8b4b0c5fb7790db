using System;
using System.Collections.Generic;
using Ionic.Zip;
using System.IO;

internal static class ZipArchiveReader
{
    /// <summary>
    /// State is static and shared by all calls, so concurrent calls overwrite each other's error.
    /// </summary>
    private static volatile bool zipError = false;
    private static volatile Exception lastException = null;

    /// <summary>
    /// Retorna la lista de archivos dentro de un paquete zip
    /// </summary>
    /// <param name="zipPath">ruta del archivo zip</param>
    /// <returns>Lista de nombres de archivos</returns>
    public static List<string> ListEntryNames(string zipPath)
    {
        List<string> listaArchivos = new List<string>();

        InicializarErrorHandling();

        try
        {
            using (ZipFile zip = new ZipFile(zipPath))
            {
                // Errors raised through the ZipError event set the flag instead of throwing; they
                // are rethrown after the loop.
                zip.ZipError += zip_ZipError;

                foreach (ZipEntry e in zip.Entries)
                {
                    if (!e.IsDirectory)
                    {
                        listaArchivos.Add(e.FileName);
                    }
                }

                if (zipError)
                {
                    throw lastException;
                }
            }
        }
        catch (Exception ex)
        {
            lastException = ex;
            // Returns null, not an empty list, on failure; GetLastError then holds the cause.
            listaArchivos = null;
        }

        return listaArchivos;
    }

    /// <summary>
    /// Descomprime un archivo zip en el directorio especificado
    /// </summary>
    /// <param name="zipPath">ruta archivo a descomprimir</param>
    /// <param name="unzipToDir">directorio destino donde se descomprimirá el archivo</param>
    /// <param name="extractProgressHandler">handler del evento de progreso de extraccion</param>
    /// <param name="selectedEntryFileName">nombre del archivo del paquete que se desea extraer</param>
    public static bool ExtractArchive(string zipPath,string unzipToDir, EventHandler<ExtractProgressEventArgs> extractProgressHandler, string selectedEntryFileName)
    {
        bool descomprimioOK = true;

        InicializarErrorHandling();
        try
        {
            using (ZipFile zip = new ZipFile(zipPath))
            {
                if (extractProgressHandler != null)
                {
                    zip.ExtractProgress += extractProgressHandler;
                }
                zip.ZipError += zip_ZipError;
                // Existing files in the target directory are replaced without prompting.
                zip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;

                if (string.IsNullOrEmpty(selectedEntryFileName))
                {
                    zip.ExtractAll(unzipToDir);
                }
                else
                {
                    try
                    {
                        string selectedEntryPath = Path.Combine(unzipToDir, selectedEntryFileName);
                        if (File.Exists(selectedEntryPath))
                        {
                            // A failed delete is ignored; extraction still runs and overwrites
                            // anyway.
                            File.Delete(selectedEntryPath);
                        }
                    }
                    catch (Exception)
                    {

                    }
                    zip.ExtractSelectedEntries(StringResolver.ResolveString(692679437) + selectedEntryFileName, null, unzipToDir);
                }

                if (zipError)
                {
                    // The event may report an error without an exception; that case returns false
                    // with no cause recorded.
                    if (lastException != null)
                    {
                        throw lastException;
                    }
                    else
                    {
                        descomprimioOK = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            lastException = ex;
            descomprimioOK = false;
        }

        return descomprimioOK;
    }

    /// <summary>
    /// Must run at the start of each operation so an earlier error is not reported again.
    /// </summary>
    private static void InicializarErrorHandling()
    {
        zipError = false;
        lastException = null;
    }

    private static void zip_ZipError(object sender, ZipErrorEventArgs e)
    {
        zipError = true;
        lastException = e.Exception;
    }

    /// <summary>
    /// Utilizado para informar el último error ocurrido durante la extracción de archivos 
    /// </summary>
    public static Exception GetLastError()
    {
        return lastException;
    }

}
