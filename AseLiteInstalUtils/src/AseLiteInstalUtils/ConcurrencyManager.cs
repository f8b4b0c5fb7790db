/*
 * Implements a cross-process lock with two marker files beside the executing assembly: the lock is
 * held while the file sits under its second name, so acquiring renames the first name to the
 * second and releasing renames it back. ActivarBloqueoConcurrencia must run first, since it fills
 * the static paths that LiberarBloqueoConcurrencia uses.
 */
using System;
using System.IO;
using System.Reflection;

namespace AseLiteInstalUtils
{
    public static class ConcurrencyManager
    {
        private static string lockFile;
        private static string lockFileWithTS;
		
        public static bool ActivarBloqueoConcurrencia()
        {
            bool bloqueoConcurrenciaOK = true;
            string directoryFromAssembly = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            lockFile = Path.Combine(directoryFromAssembly, StringResolver.ResolveString(692682742));
            lockFileWithTS = Path.Combine(directoryFromAssembly, StringResolver.ResolveString(692682729));

            bool existeLockFile = File.Exists(lockFile);
            bool existeLockFileWithTS = File.Exists(lockFileWithTS);

            // If both names exist, the second-name copy is deleted so the rename below can run. If
            // only the second name exists, another holder has the lock and this call fails.
            if (existeLockFile & existeLockFileWithTS)
            {
                try
                {
                    File.Delete(lockFileWithTS);
                }
                catch (Exception)
                {
                    bloqueoConcurrenciaOK = false;
                }
            }
            else if (existeLockFileWithTS)
            {
                bloqueoConcurrenciaOK = false;
            }
            else if (!existeLockFile)
            {
                // On first use neither file exists, so an empty first-name file is created for the
                // rename below.
                try
                {
                    File.Create(lockFile).Close();
                }
                catch (Exception)
                {
                    bloqueoConcurrenciaOK = false;
                }
            }

            if (bloqueoConcurrenciaOK)
            {
                try
                {
                    File.Move(lockFile, lockFileWithTS);
                }
                catch (Exception)
                {
                    bloqueoConcurrenciaOK = false;
                }
            }
            return bloqueoConcurrenciaOK;
        }


        public static bool LiberarBloqueoConcurrencia()
        {
            try
            {
                // If ActivarBloqueoConcurrencia never ran, both paths are null, the move throws
                // and false is returned.
                File.Move(lockFileWithTS, lockFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
