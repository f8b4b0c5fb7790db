/*
 * Holds the outcome of one install or update run, and Grabar writes it as a single-line text
 * record to a new file in the installer's folder, named from the current time. The public fields
 * must be set before calling Grabar, and any exception while building or writing the record makes
 * it return false.
 */
using System;
using System.Text;
using System.IO;

namespace AseLiteInstalUtils
{
    public class Estadistica
    {
        public Version AseLiteVersion;
        public string AseLitePath;
        public bool Resultado;
        public string DescripcionError;

        public enum Operaciones { 
            Instalacion,
            Actualizacion
        }
        public Operaciones Operacion;

        public LicenseServerInfo LicenseInfo;

        public Estadistica()
        {
        }
        public bool Grabar(string pathInstalador)
        {
            bool grabaOK = true;
            try
            {
                string nombreArchivo = string.Format(StringResolver.ResolveString(692682688), DateTime.Now.ToString(StringResolver.ResolveString(692682685)));
                nombreArchivo = Path.Combine( pathInstalador, nombreArchivo);

                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format(StringResolver.ResolveString(692682646), DateTime.Now));
                sb.Append(' ');
                sb.Append(Operacion == Operaciones.Instalacion ? StringResolver.ResolveString(692682617) : StringResolver.ResolveString(692682608));
                sb.Append(' ');
                sb.Append(string.Format(StringResolver.ResolveString(692682598), AseLiteVersion.ToString()));
                sb.Append(' ');
                sb.Append(Resultado ? StringResolver.ResolveString(692682585) : StringResolver.ResolveString(692682576));
                sb.Append(' ');
                // Each '=' and ';' in the path becomes '_', so the path value never contains those
                // characters; AseLitePath must not be null.
                sb.Append(StringResolver.ResolveString(692682566) + AseLitePath.Replace('=','_').Replace(';','_') + StringResolver.ResolveString(692682546));
                // The error description is added only for a failed run.
                sb.Append(Resultado ? string.Empty : StringResolver.ResolveString(692682554) + DescripcionError + StringResolver.ResolveString(692682546));
                // License server and client code are written only when LicenseInfo was set.
                if (LicenseInfo != null)
                {
                    sb.Append(StringResolver.ResolveString(692682529) + LicenseInfo.LicenseServerName + StringResolver.ResolveString(692682546));
                    sb.Append(StringResolver.ResolveString(692682541) + LicenseInfo.ClientCode + StringResolver.ResolveString(692682546));
                }                
                // The file is written in one call after the record is built, so an earlier
                // failure, such as a null AseLiteVersion, leaves no file.
                File.WriteAllText(nombreArchivo, sb.ToString());
            }
            catch (Exception)
            {
                grabaOK = false;
            }
            return grabaOK;

        }

    }
}
