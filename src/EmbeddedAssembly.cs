/*
 * Keeps a static cache, keyed by full name, of assemblies unpacked from this program's embedded
 * resources. Load reads a resource into bytes and loads it from memory. If that fails, it writes
 * the bytes to the temp directory, rewriting the file only when its SHA-1 differs, and loads it
 * from there. Get is the lookup used by App's AssemblyResolve handler, so Load must run for an
 * assembly before the runtime asks for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Telritor.Helpers;
using Telritor.DialogService;

namespace Telritor.Installer
{
    public class EmbeddedAssembly
    {
        /// <summary>
        /// Created by the first Load; keys are assembly full names, and Get before any Load finds
        /// nothing.
        /// </summary>
        static Dictionary<string, Assembly> dic = null;
        public static void Load(string embeddedResource, string fileName)
        {
            try
            {
                byte[] ba = null;
                Assembly asm = null;
                if (dic == null)
                {
                    dic = new Dictionary<string, Assembly>();
                }
                Assembly curAsm = Assembly.GetExecutingAssembly();

                using (Stream stm = curAsm.GetManifestResourceStream(embeddedResource))
                {
                    // A wrong resource name ends here; the outer catch logs it and shows an error
                    // dialog unless the run is scheduled.
                    if (stm == null)
                    {
                        throw new Exception(embeddedResource + " is not found in Embedded Resources.");
                    }

                    // Get Byte array of the file data.
                    ba = new byte[(int)stm.Length];
                    stm.Read(ba, 0, (int)stm.Length);
                    try
                    {
                        // Load dll into an assembly. 
                        asm = Assembly.Load(ba);
                        // A second Load of the same assembly makes Add throw on the duplicate key.
                        // That is caught below and sends control on to the temp-file route, whose
                        // own Add then throws to the outer catch.
                        dic.Add(asm.FullName, asm);
                        return;
                    }
                    catch (Exception exe)
                    {
                        InstallerLog.WriteToLogFile("Load(string embeddedResource, string fileName) : Exception - " + exe, "");
                    }
                }
                bool fileOk = false;
                using (var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                {
                    // BitConverter.ToString gives hyphenated hex, so bytes 0xAB 0x0C become AB-0C
                    // and then AB0C. Both sides use the same format, so only equality matters.
                    string fileHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", string.Empty);

                    // GetTempPath ends with a separator, so the file name is appended directly.
                    string tempPath = Path.GetTempPath() + fileName;
                    if (File.Exists(tempPath))
                    {
                        byte[] bb = File.ReadAllBytes(tempPath);
                        string fileHash2 = BitConverter.ToString(sha1.ComputeHash(bb)).Replace("-", string.Empty);

                        if (fileHash == fileHash2)
                        {
                            fileOk = true;
                        }
                        else
                        {
                            fileOk = false;
                        }
                    }
                    else
                    {
                        fileOk = false;
                    }
                    // A missing file or any hash difference rewrites it, so a copy whose bytes
                    // differ is replaced before loading.
                    if (!fileOk)
                    {
                        File.WriteAllBytes(tempPath, ba);
                    }

                    asm = Assembly.LoadFile(tempPath);
                    dic.Add(asm.FullName, asm);

                }
            }
            catch (Exception exe)
            {
                InstallerLog.WriteToLogFile("Load(string embeddedResource, string fileName) : Exception - " + exe, "");
                if (!InstallerWindow.IsRunByScheduler)
                {
                    WBDialogs.Show(null, StringConstants.WB_MSG_ERROR_WHILE_INSTALLING
                           , StringConstants.WB_MSG_CAPTION_INSTALLER_ERROR, WBDialogType.OK, WBDialogImageType.Error);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive key match; returns null before any Load or for an unknown name.
        /// </summary>
        public static Assembly Get(string assemblyFullName)
        {
            if (dic == null || dic.Count == 0)
            {
                return null;
            }

            if (dic.ContainsKey(assemblyFullName))
            {
                return dic[assemblyFullName];
            }
            return null;
        }
    }
}
