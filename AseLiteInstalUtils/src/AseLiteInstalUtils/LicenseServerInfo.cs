/*
 * Loads four license-server settings from the application's INI file into an object whose values
 * can only be changed from inside. The constructor fills every field with an empty or zero value.
 * LeerIni then overwrites each value it can read through the Win32 profile API, and the private
 * setters are the only writers. A caller creates the object, calls LeerIni with the folder that
 * holds the INI file, and reads the four properties afterwards. A false result means at least one
 * value was missing, but every value that was found stays set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace AseLiteInstalUtils
{
    public class LicenseServerInfo
    {

        #region campos privados
        private string _serverName;
        private string _licenseServerName;
        private uint _tcpPort;
        private string _clientCode;
        #endregion

        #region métodos importados
        /// <summary>
        /// Win32 INI reader: copies the value of key lpKeyName in section lpAppName into the
        /// caller's buffer and returns how many characters it wrote, not counting the terminating
        /// null. It returns 0 when the key is absent and lpDefault is empty.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, [In, Out] char[] lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Win32 INI integer reader: returns the key's value as a number, or nDefault when the key
        /// is missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);
        #endregion

        #region constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseServerInfo()
        {
            // Starting from empty strings and port 0 means the properties never return null, even
            // if LeerIni is never called or fails.
            SetServerName(string.Empty);
            SetLicenseServerName(string.Empty);
            SetTcpPort(0);
            SetClientCode(string.Empty);
        }
        #endregion

        #region propiedades de información

        /// <summary>
        /// Devuelve el nombre del servidor (leído del ASELite.ini)
        /// </summary>
        public string ServerName { get { return _serverName; } }

        private void SetServerName(string s)
        {
            _serverName = s;
        }

        /// <summary>
        /// Devuelve el nombre del servidor de licencias (leído del ASELite.ini)
        /// </summary>
        public string LicenseServerName { get { return _licenseServerName; } }

        private void SetLicenseServerName(string s)
        {
            _licenseServerName = s;
        }

        /// <summary>
        /// Devuelve el puerto TCP utilizado en el servidor de licencias (leído del ASELite.ini)
        /// </summary>
        public uint TcpPort { get { return _tcpPort; } }

        private void SetTcpPort(uint s)
        {
            _tcpPort = s;
        }

        /// <summary>
        /// Devuelve el código de cliente (leído del ASELite.ini)
        /// </summary>
        public string ClientCode { get { return _clientCode; } }

        private void SetClientCode(string s)
        {
            _clientCode = s;
        }

        #endregion

        /// <summary>
        /// Lee la información del fichero ASELite.ini del directorio indicado
        /// </summary>
        /// <param name="applicationPath">Directorio en el que se encuentra el ASELite.ini</param>
        /// <returns>true si la lectura es correcta, false si se ha producido un error</returns>
        public bool LeerIni(string applicationPath)
        {
            string sFileIni = System.IO.Path.Combine(applicationPath, Setup.FICHERO_ASELITE_INI);

            // se comprueba que exista el fichero
            if (!File.Exists(sFileIni))
            {
                // A missing file returns false before any field is touched, so the constructor's
                // empty values remain.
                return false;
            }

            string sSection;

            // One 256-character buffer is reused for every string read. A value longer than 255
            // characters comes back cut to 255.
            char[] sbuf = new char[256];
            uint retVal;

            // ok only ever goes from true to false, and every read below is attempted even after
            // an earlier one fails.
            bool ok = true;

            // obtener sección General del ASELite.INI
            sSection = "General";

            // ServerName
            retVal = GetPrivateProfileString("A3LITE", sSection, string.Empty, sbuf, 256, sFileIni);
            // The section passed to every read is always "A3LITE". sSection actually holds the key
            // name, here "General", and that key's value becomes ServerName.
            if (retVal > 0)
            {
                // Substring(0, retVal) keeps only the characters written by this call, dropping
                // the nulls and any leftovers from a longer earlier value in the reused buffer.
                // The result is trimmed and upper-cased, so " srv01 " becomes "SRV01".
                SetServerName((new string(sbuf)).Substring(0, (int)retVal).Trim().ToUpperInvariant());
            }
            else
            {
                ok = false;
            }


            // TcpPort
            sSection = "TcpPort";

            // GetPrivateProfileInt returns the default 0 for a missing key or a value with no
            // leading digits, so port 0 is what marks the failure below.
            SetTcpPort(GetPrivateProfileInt("A3LITE", sSection, 0, sFileIni));
            if (TcpPort == 0)
            {
                ok = false;
            }

            // ClientCode
            sSection = "ClientCode";

            retVal = GetPrivateProfileString("A3LITE", sSection, string.Empty, sbuf, 256, sFileIni);
            if (retVal > 0)
            {
                SetClientCode((new string(sbuf)).Substring(0, (int)retVal).Trim().ToUpperInvariant());
            }
            else
            {
                ok = false;
            }

            // LicenseServer
            sSection = "LicenseServer";

            retVal = GetPrivateProfileString("A3LITE", sSection, string.Empty, sbuf, 256, sFileIni);
            if (retVal > 0)
            {
                SetLicenseServerName((new string(sbuf)).Substring(0, (int)retVal).Trim().ToUpperInvariant());
            }
            else
            {
                ok = false;
            }

            // True only when all three strings came back non-empty and the port was non-zero.
            return ok;
        } // LeerIni

    }// public class LicenseServerInfo
}
