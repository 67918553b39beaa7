using System;
using Microsoft.Win32;

namespace RegFileAssociation
{
    /// <summary>
    /// FileAssociation 创建与文件的关联
    /// </summary>
    public class FileAssociation
    {
        /// <summary>
        /// 检测是否关联文件
        /// </summary>
        /// <returns>已关联 true 没关联 false</returns>
        public static bool CheckFileAssociation()
        {

            // Starts as associated; any mismatched value below flips it to false.
            bool bResult = true;

            // The values are only read, each key opened and closed by Registry.GetValue; a key missing
            // on a clean machine gives null, which converts to an empty string and makes the result
            // false.
            // The comparison is exact, so moving the install folder makes this report not
            // associated until the association is run again.
            if (Convert.ToString(Registry.GetValue(@"HKEY_CLASSES_ROOT\AlviRo\DefaultIcon", null, null)) != ICONPATH)
            {
                bResult = false;
            }

            if (Convert.ToString(Registry.GetValue(@"HKEY_CLASSES_ROOT\AlviRo\shell\open\command", null, null)) != EXTENDPATH)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// 创建关联的命令行
        /// </summary>
        private static void CreateShellOpenCommand(RegistryKey key)
        {
            /// 关联的命令
            key.CreateSubKey("shell").CreateSubKey("open").CreateSubKey("command").SetValue(null, EXTENDPATH);
            /// 打开 中文描述
            using (RegistryKey subKeyshell = key.CreateSubKey("shell").CreateSubKey("open"))
            {
                subKeyshell.SetValue(null, "使用当乐安装");
            }
        }

        /// <summary>
        /// The ProgID that .xap names and SetAlviRoXap registers.
        /// </summary>
        private const string PROGID = "alviro.xap";

        /// <summary>
        /// The executable path is quoted so a base directory containing spaces still works.
        /// BaseDirectory ends with a separator, so no backslash is added before the file name.
        /// </summary>
        private static string EXTENDPATH = "\"" + AppDomain.CurrentDomain.BaseDirectory + "AlviRo.exe\" \"%1\"";

        private static string ICONPATH = AppDomain.CurrentDomain.BaseDirectory + "Icons\\xapIcon.ico";

        /// <summary>
        /// 关联内核协议。
        /// </summary>
        public static void RegisterUrlProtocol()
        {
            // Registry key names are case-insensitive, so this is the same key that SetXapFile
            // writes. The protocol values are added alongside its icon and open command.
            RegistryKey subKey = Registry.ClassesRoot.CreateSubKey("Alviro");
            subKey.SetValue(null, "URL:AlviRo Protocol");
            subKey.SetValue("URL Protocol", EXTENDPATH);
            subKey.Close();
        }
        /// <summary>
        /// 设置内核偏好
        /// </summary>
        private static void SetAlviRoXap()
        {
            RegistryKey subXapKey = Registry.ClassesRoot.CreateSubKey(PROGID);           

            /// 类的简单描述，当乐数据包
            subXapKey.SetValue(null, "Windows Phone 应用程序包");

            /// 类型的另一种方式
            subXapKey.SetValue("FriendlyTypeName", "Windows Phone 应用程序包");

            /// 图标键
            subXapKey.CreateSubKey("DefaultIcon").SetValue(null, ICONPATH);

            /// 关联的命令
            CreateShellOpenCommand(subXapKey);

            subXapKey.Close();
        }


        /// <summary>
        /// 执行关联文件
        /// </summary>
        public static void ExecFileAssociation()
        {
            // SetXap points .xap at "alviro.xap", which SetAlviRoXap fills in.
            // RegisterUrlProtocol runs after SetXapFile, so both write into the one shared key.
            SetXapFile();
            SetXap();
            SetXapAutoFile();
            SetAlviRoXap();

            RegisterUrlProtocol();
            // Runs last. It is the only per-user step and it swallows its own errors.
            SetUserChoice();
        }


        /// <summary>
        /// 设置用户选择。
        /// </summary>
        private static void SetUserChoice()
        {
            try
            {
                // The outer catch hides any failure here, so the per-user choice can be left
                // unchanged while the machine-wide keys are still set.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.xap");
                try
                {
                    // An existing UserChoice key is removed and recreated rather than overwritten.
                    // DeleteSubKey throws when the key is absent, and that case is ignored.
                    regKey.DeleteSubKey("UserChoice"); 
                }
                catch(Exception)
                {
                    
                }
                regKey.CreateSubKey("UserChoice").SetValue("Progid", PROGID);
            }
            catch (Exception)
            {
				
            }

        }


        /// <summary>
        /// 设置.xap关联
        /// </summary>
        private static void SetXap()
        {
            RegistryKey subXapKey = Registry.ClassesRoot.CreateSubKey(".xap");
            subXapKey.SetValue(null, PROGID);
            subXapKey.SetValue("Treatment", 1);
            subXapKey.SetValue("TypeOverlay", "");

            RegistryKey subShellexKey = subXapKey.CreateSubKey("shellex");
            subShellexKey.CreateSubKey("{8895b1c6-b41f-4c1c-a562-0d564250836f}").SetValue(null, "{54fbced6-1086-4966-b1af-1091bc939c80}");
            subShellexKey.CreateSubKey("{e357fccd-a995-4576-b01f-234630154e96}").SetValue(null, "{4180cd3b-4e73-40c7-8a22-92202837d23e}");

            //快捷方式
            RegistryKey subKeyshell = subXapKey.CreateSubKey("shell").CreateSubKey("XDeploy");
            subKeyshell.SetValue(null, "使用当乐安装");

            RegistryKey subcommand = subKeyshell.CreateSubKey("command");
            subcommand.SetValue(null, EXTENDPATH);


            subXapKey.Close();
        }

        /// <summary>
        /// 设置.xap自动关联类型
        /// </summary>
        private static void SetXapAutoFile()
        {
            RegistryKey subXapKey = Registry.ClassesRoot.CreateSubKey("xap_auto_file");

            /// 关联的命令
            CreateShellOpenCommand(subXapKey);

            subXapKey.Close();
        }


        /// <summary>
        /// 设置自定义文件关联类型 
        /// </summary>
        private static void SetXapFile()
        {
            RegistryKey subXapKey = Registry.ClassesRoot.CreateSubKey("AlviRo");
            /// 图标键
            subXapKey.CreateSubKey("DefaultIcon").SetValue(null, ICONPATH);


            /// 关联的命令
            CreateShellOpenCommand(subXapKey);

            subXapKey.Close();
        }
    }
}
