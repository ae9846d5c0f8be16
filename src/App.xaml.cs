/*
 * A WPF setup helper whose work is chosen by command-line switches. With no mode switch it adjusts
 * registry settings and starts the service. The other modes show a version window, end other
 * copies of two tools (relaunching itself elevated first when not an administrator), or stop the
 * service and delete the program-data folder. Before choosing a mode, OnStartup swaps in a message
 * dictionary for the requested culture and installs the server certificate if it is missing. The
 * process id of the non-elevated launcher travels to the elevated copy as a PpidArg argument.
 */
using log4net;
using Misaria.Norterel.Standalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.Security;
using Misaria.Norterel.Standalone.Common.Security.Certificate;
using Misaria.Norterel.Standalone.Common.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Misaria.Norterel.Standalone.Common.Define;

namespace Misaria.Norterel.Standalone.Setup
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {

        /// <summary>
        /// The constructor replaces this with a logger named after the runtime type, so this
        /// initial logger only serves before an instance exists.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("App");
        /// <summary>
        /// Switch texts are produced per instance by VulnerableCipher.DecryptString from a key and
        /// byte table. CcArg is a prefix, and the rest of that argument names the UI culture.
        /// </summary>
        private readonly string CcArg = VulnerableCipher.DecryptString(152, new byte[] { 183, 95, 145, 133, 37, 43, 204, 192, 146, 22, 36, 9, 213 });
        /// <summary>
        /// VdArg, AkArg and CpArg are compared with whole arguments to select modes 1, 3 and 5 in
        /// OnStartup.
        /// </summary>
        private readonly string VdArg = VulnerableCipher.DecryptString(58, new byte[] { 21, 30, 30, 120, 64, 124, 164, 120, 200, 152, 54, 231, 114, 171 });
        private readonly string AkArg = VulnerableCipher.DecryptString(48, new byte[] { 31, 72, 52, 136, 4, 239, 213, 55 });
        private readonly string CpArg = VulnerableCipher.DecryptString(49, new byte[] { 30, 106, 46, 65, 128, 47, 169, 47 });
        private readonly string ApspArg = VulnerableCipher.DecryptString(163, new byte[] { 140, 58, 127, 64, 154, 102, 228, 207, 3, 110, 200, 72, 13, 158, 138, 200, 44, 110, 231, 43, 162 });
        /// <summary>
        /// This prefix is followed by a process id. It is appended on the elevated relaunch so the
        /// elevated copy leaves its launcher alone while killing.
        /// </summary>
        private readonly string PpidArg = VulnerableCipher.DecryptString(68, new byte[] { 107, 215, 229, 131, 41, 130, 135, 90, 99, 63, 6, 134, 212, 79 });
        /// <summary>
        /// IsOnInstaller checks whether the lowercased path of the parent's executable ends with
        /// this suffix.
        /// </summary>
        private readonly string InstallerFile = VulnerableCipher.DecryptString(132, new byte[] { 216, 161, 135, 132, 177, 135, 226, 246, 255, 113, 159, 225 });

        /// <summary>
        /// Holds the merged dictionary that currently supplies UI messages. SetCultureResource
        /// removes it before adding a replacement, so only one message dictionary stays merged.
        /// </summary>
        private ResourceDictionary messageResource;

        /// <summary>
        /// OnExit releases and closes this only when it is non-null, then clears it.
        /// </summary>
        private Mutex autoRegisterMutex;


        // コンストラクタ
        public App()
            : base()
        {
            // ロガー初期化 
            logger = LogManager.GetLogger(GetType().Name);

            // カレントディレクトリを実行ファイルのディレクトリに設定
            Directory.SetCurrentDirectory(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName);

            // 処理されない例外ハンドラ初期化
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            // Expect:100-continueの送信を無効にする
            ServicePointManager.Expect100Continue = false;

            // TLS 1.0, 1.1 and 1.2 are all enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;


            // ソフトウェアレンダリング
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }

        /// <summary>
        /// Logs every argument and applies the culture. It installs the server certificate if
        /// needed and reads the client crypto provider, then runs exactly one mode selected from
        /// the arguments.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            logger.Info("start StandaloneSetupTool (ver." + ApplicationVersionUtils.GetCurrentVersion() + ")");
            int i = 0;
            foreach(var arg in e.Args)
            {
                logger.Info("Arg" + i + "=" + arg);
                ++i;
            }

            // メッセージリソース読み込み
            messageResource = this.Resources.MergedDictionaries[0];
            // Starts from the OS culture name. Any CcArg-prefixed argument overrides it, and the
            // last one wins; for example, CcArg followed by "fr-FR" gives "fr-FR".
            var cultureName = CultureInfo.CurrentCulture.Name;
            foreach (string arg in e.Args)
            {
                if (arg.StartsWith(CcArg))
                {
                    cultureName = arg.Substring(CcArg.Length);
                }
            }
            // This must follow the assignment from MergedDictionaries[0], so the XAML-declared
            // dictionary is removed rather than left stacked under the new one.
            SetCultureResource(cultureName);


            // サーバ証明書の配置
            if (!ServerCertificateUtils.ServerCertificateInstalled)
            {
                // A failed certificate install is only logged, and startup continues into the
                // selected mode.
                try
                {
                    logger.Info("install server cert.");
                    ServerCertificateUtils.InstallServerCertificate();
                }
                catch (Exception ex)
                {
                    logger.Error("failed install server cert.", ex);
                }
            }

            // クライアント証明書の配置
            var csp = ClientCertificateUtils.CryptoServiceProvider;


            // 起動モード
            int mode = 0;

            // プロセスキルパラメータ
            int ppid = -1;

            // Among the mode switches, the last one present wins; with none, mode stays 0. A
            // PpidArg value that does not parse makes TryParse set ppid to 0, not -1.
            foreach(string arg in e.Args)
            {
                if(arg == VdArg)
                {
                    // バージョン表示ダイアログ
                    mode = 1;
                }
                else if(arg == AkArg)
                {
                    // アプリケーションキル起動(Administratorで無い場合EXE再起動)
                    mode = 3;
                }
                else if(arg == CpArg)
                {
                    // クリアモード
                    mode = 5;
                }
                else if(arg.StartsWith(PpidArg))
                {
                    int.TryParse(arg.Substring(PpidArg.Length), out ppid);
                }
            }

            switch (mode)
            {
                // Mode 0 touches settings and the service only when the license define is valid.
                // In every case it shuts the application down afterwards.
                case 0: // 初期化
                    logger.Info("initialize mode");

                    // 本体がインストールされている場合
                    if (StandaloneLicenseDefine.IsDefineValid)
                    {
                        // 設定調整結果
                        bool adjustSetting = false;
                        try
                        {
                            // 設定情報調整
                            StandaloneSettingDefine.Instance.AdjustRegistries();
                            // This is reached only if AdjustRegistries returned without throwing,
                            // so the service is never started over settings that failed to adjust.
                            adjustSetting = true;
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Adjust setting failed...", ex);
                        }

                        // 設定が調整された場合サービス開始
                        if (adjustSetting)
                        {
                            try
                            {
                                // When the service is already running, both the wake-up setting
                                // and Start are skipped.
                                if (!StandaloneServiceController.Running)
                                {
                                    // サービスのスリープ復帰時の開始復帰
                                    StandaloneServiceController.SetWakeupAutomaticStart();
                                    // サービス開始
                                    StandaloneServiceController.Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Warn("Service failed...", ex);
                            }
                        }
                    }
                    // 終了
                    Current.Shutdown();

                    break;
                // Unlike the other modes, this one does not call Shutdown, so the process keeps
                // running after OnStartup returns.
                case 1: // 情報表示
                    logger.Info("version dialog mode");
                    var window = new VersionWindow();
                    this.MainWindow = window;
                    window.Show();

                    break;
                case 3: // アプリケーションキル

                    logger.Info("app kill mode");
                    // The id is copied out before the Process object is disposed, so this instance
                    // can spare itself while killing.
                    int currentProcesId = -1;
                    using (var current = Process.GetCurrentProcess())
                    {
                        currentProcesId = current.Id;
                    }

                    // 管理者の場合
                    if (EnvironmentUtils.IsAdministrator())
                    {
                        // The finally block requests Shutdown even when enumeration or Kill throws
                        // an exception other than InvalidOperationException; such an exception
                        // still propagates.
                        try
                        {

                            // Matching is by file name only and ignores case, so copies in any
                            // folder are targeted.
                            string[] killAppNames = new string[] { "StandaloneAdministrateTool.exe", "StandaloneSetupTool.exe" };
                            foreach (string killAppName in killAppNames)
                            {
                                var processes = GetProcessesByFileName(killAppName);
                                logger.Info(killAppName + ":count(" + processes.Length + ")");
                                foreach (var process in processes)
                                {
                                    using (process)
                                    {
                                        // Skips this process and, when a launcher id was passed,
                                        // the non-elevated launcher. For example, with launcher
                                        // pid 4120 and argument PpidArg+"4120", process 4120
                                        // survives.
                                        if (process.Id == currentProcesId || (ppid != -1 && process.Id == ppid))
                                        {
                                            continue;
                                        }
                                        try
                                        {
                                            // WaitForExit makes each kill finish before the next
                                            // one and before Shutdown.
                                            process.Kill();
                                            process.WaitForExit();
                                        }
                                        catch (InvalidOperationException)
                                        {
                                            // It exited by itself after it was listed.
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Current.Shutdown();
                        }

                        // Breaking inside the administrator branch means the relaunch code below
                        // runs only for non-administrators.
                        break;
                    }

                    // 管理者でない場合
                    var argsList = new List<string>();
                    // The original arguments, including AkArg, are kept so the elevated copy also
                    // enters mode 3. Because it is then an administrator, it does the killing
                    // itself.
                    argsList.AddRange(e.Args);
                    argsList.Add(PpidArg + currentProcesId);
                    try
                    {
                        RunAsAdmin(argsList.ToArray());
                    }
                    finally
                    {
                        // The non-elevated instance exits whether RunAsAdmin returns or throws.
                        Current.Shutdown();
                    }

                    break;
                case 5: // クリア

                    // Mode 5 stops the service only when the parent process is the installer and
                    // the service is running. It then deletes the folder.
                    logger.Info("clear mode");

                    try
                    {
                        // インストーラ上で動作している場合サービス停止
                        if (IsOnInstaller())
                        {
                            if (StandaloneServiceController.Running)
                            {
                                StandaloneServiceController.Stop();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("clear failed.", ex);
                    }
                    finally
                    {
                        // log4net is shut down before the folder is deleted, so any log files it
                        // holds open are released; nothing is logged after this point.
                        log4net.LogManager.Shutdown();

                        try
                        {
                            Directory.Delete(EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\", true);
                        }
                        catch(Exception)
                        {
                            // もし削除出来なかった場合処理通知より本体削除を優先するため削除結果無視
                        }
                        finally
                        {
                            Current.Shutdown();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when the parent cannot be found. An exception from reading the parent's
        /// MainModule propagates to the caller, which in clear mode catches and logs it.
        /// </summary>
        private bool IsOnInstaller()
        {
            using (Process proc = Process.GetCurrentProcess())
            {
                using (Process parent = GetParent(proc))
                {
                    if(parent != null
                        && parent.MainModule != null
                        && parent.MainModule.FileName.ToLower().EndsWith(InstallerFile))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 親プロセス取得
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        private Process GetParent(Process process)
        {
            try
            {
                // Queries WMI for this process's row and turns its unsigned ParentProcessId into a
                // Process. If there are no rows, FirstOrDefault yields null; if the parent has
                // exited, GetProcessById throws and the catch returns null.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId=" + process.Id.ToString()))
                {
                    return searcher
                        .Get()
                        .OfType<ManagementObject>()
                        .Select(p => Process.GetProcessById((int)(uint)p["ParentProcessId"]))
                        .FirstOrDefault();
                }
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// 管理者として起動
        /// </summary>
        /// <param name="args"></param>
        /// <param name="withAppData"></param>
        /// <returns></returns>
        private bool RunAsAdmin(string[] args, bool withAppData = true)
        {
            // Rebuilds a single argument string from the array, adds the caller's APPDATA value by
            // default, and starts this executable elevated through EnvironmentUtils.RunElevated.
            logger.Info("restart with administrator.");

            string exePath = Assembly.GetExecutingAssembly().Location;
            List<string> pureArgList = new List<string>();
            var targetArgList = new List<string>(args);

            // アプリケーションパスを付加
            if (withAppData)
            {
                targetArgList.Add("/appData=" + Environment.GetEnvironmentVariable("APPDATA"));
            }

            // パス考慮
            foreach (string arg in targetArgList)
            {
                if (arg != null)
                {
                    string targetArg = null;
                    // Arguments containing a space or quote are wrapped in quotes with inner
                    // quotes backslash-escaped, and null entries are dropped. For example, C:\My
                    // Dir becomes "C:\My Dir", and a"b becomes "a\"b".
                    if (arg.Contains(" ") || arg.Contains("\""))
                    {
                        targetArg = "\"" + arg.Replace("\"", "\\\"") + "\"";
                    }
                    else
                    {
                        targetArg = arg;
                    }
                    pureArgList.Add(targetArg);
                }
            }
            string param = string.Join(" ", pureArgList.ToArray());

            logger.Info("exePath:" + exePath);
            logger.Info("arguments:" + param);

            bool result = false;
            // プログラム再実行処理
            try
            {
                // Failures are logged and rethrown. The finally block logs the result, which stays
                // false when RunElevated threw.
                result = EnvironmentUtils.RunElevated(exePath, param, true);
                return result;
            }
            catch (Exception uex)
            {
                logger.Error("Execute failed.", uex);
                throw;
            }
            finally
            {
                logger.Info("Finish execute. result:" + result);
            }
        }

        /// <summary>
        /// 表示中のカルチャコード
        /// </summary>
        public static string CurrentCultureCode { get; set; }

        /// <summary>
        /// カルチャ変更
        /// </summary>
        /// <param name="cultureCode"></param>
        /// 
        protected void SetCultureResource(String cultureCode)
        {
            // Tries the exact culture file, then the language part before the first hyphen, then
            // the default. For "fr-FR" that means MessageResources.fr-FR.xaml, then
            // MessageResources.fr.xaml, then MessageResources.xaml. Errors go only to the console,
            // and by then the previous dictionary has already been removed.
            try
            {
                //  指定されたカルチャリソースに変更
                if (messageResource != null)
                {
                    // リソースの破棄
                    Resources.MergedDictionaries.Remove(messageResource);
                    messageResource = null;
                }

                //  指定されたカルチャリソースの取得
                ResourceDictionary resource = GetMessageResource(cultureCode);
                if (resource == null && cultureCode.Contains("-"))
                {
                    // fr-FRの場合fr以下が無い場合の対応
                    string[] split = cultureCode.Split('-');
                    resource = GetMessageResource(split[0]);
                }

                // 見つからない場合、デフォルトリソースの取得
                if (resource == null)
                {
                    resource = GetMessageResource();
                    if (resource == null)
                    {
                        // This is caught by the handler below, leaving messageResource null.
                        throw new Exception("Default messageResource is not found.");
                    }
                }

                //  指定したカルチャリソースに設定
                this.Resources.MergedDictionaries.Add(resource);
                // Remembered so the next call removes this dictionary before adding another.
                messageResource = resource;
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                //  エラーログ出力は割愛
            }
        }

        // デフォルトの辞書リソースを取得する
        protected ResourceDictionary GetMessageResource()
        {
            // A null code selects the base file MessageResources.xaml and records the culture code
            // as "en".
            return GetMessageResource(null);
        }
        /// <summary>
        /// リソース取得
        /// </summary>
        /// <param name="cultureCode"></param>
        /// <returns></returns>
        protected ResourceDictionary GetMessageResource(String cultureCode)
        {
            // This local shadows the messageResource field; the field is assigned only in
            // SetCultureResource.
            ResourceDictionary messageResource = new ResourceDictionary();

            //  リソースのファイルパスを組み立てる
            string fileUrl;
            string _cultureCode;
            // Null and empty codes are treated alike.
            if (cultureCode == null || cultureCode == "")
            {
                fileUrl = "Resources/MessageResources.xaml";
                _cultureCode = "en";
            }
            else
            {
                fileUrl = "Resources/MessageResources." + cultureCode + ".xaml";
                _cultureCode = cultureCode;
            }
            //  指定のリソースを取得
            //  リソースがなかったら null
            Uri resourcefileUri = new Uri(fileUrl, UriKind.Relative);
            try
            {
                //  Xamlからの解析成功
                messageResource.Source = resourcefileUri;

                //  リソースが存在したなら、Xamlを読み込んだディクショナリを返す
                CurrentCultureCode = _cultureCode;
                return messageResource;
            }
            catch (Exception ex)
            {
                //  指定カルチャのXamlが取得できなかった
                return null;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            if (autoRegisterMutex != null)
            {
                autoRegisterMutex.ReleaseMutex();
                autoRegisterMutex.Close();
                autoRegisterMutex = null;
            }

            logger.Info("exit StandaloneSetupTool");
        }

        /// <summary>
        /// Logs the exception as fatal and marks it handled, so the dispatcher keeps running
        /// instead of the process terminating.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            logger.Fatal("未処理例外発生", e.Exception);
            e.Handled = true;
        }
        /// <summary>
        /// Lists every process whose main module file name equals the given name, ignoring case.
        /// Callers own the returned Process objects; mode 3 disposes each one with using.
        /// </summary>
        private static System.Diagnostics.Process[] GetProcessesByFileName(string searchFileName)
        {
            searchFileName = searchFileName.ToLower();
            ArrayList ar = new ArrayList();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
            {
                String name = null;
                try
                {
                    // MainModule throws Win32Exception for processes this account cannot inspect
                    // and InvalidOperationException for one that has exited since it was listed;
                    // those get an empty name and are skipped.
                    name = p.MainModule.FileName;
                }
                catch (Win32Exception ignore)
                {
                    name = "";
                }
                catch (InvalidOperationException)
                {
                    name = "";
                }
                // Processes whose module could not be read were given an empty name above, so they
                // never match.
                if (0 < name.Length)
                {
                    name = System.IO.Path.GetFileName(name);
                    if (searchFileName.Equals(name.ToLower()))
                    {
                        ar.Add(p);
                    }
                }
            }
            // Converts the ArrayList into a typed array, which is empty when nothing matched.
            return (Process[])ar.ToArray(typeof(System.Diagnostics.Process));
        }
    }
}
