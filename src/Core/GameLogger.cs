/*
 * Mirrors every Unity log message into a timestamped UTF-8 text file under the persistent data
 * path's Logs folder. Awake creates the folder, trims old GameLog files, opens the writer and
 * subscribes to Application.logMessageReceived. The callback then stamps each message with time
 * and level and appends it, adding stack traces for error-level entries. The public Log methods
 * either go through the Unity console, which feeds the same callback, or write straight to the
 * file. OnDestroy unsubscribes, writes a closing marker and releases the writer.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System;

namespace Summon3D.Core
{
    /// <summary>
    /// 游戏日志管理器 - 负责日志保存到本地文件
    /// </summary>
    public class GameLogger : Singleton<GameLogger>
    {
        [Header("日志设置")]
        [SerializeField] private bool enableFileLogging = true;
        /// <summary>
        /// When true, the public Log methods reach the file only through the Unity log callback;
        /// when false they skip the console and write straight to the file.
        /// </summary>
        [SerializeField] private bool logToConsole = true;
        /// <summary>
        /// Upper bound on GameLog files kept, counting the one about to be created.
        /// </summary>
        [SerializeField] private int maxLogFiles = 10;
        
        private string logFilePath;
        private StreamWriter logWriter;
        private StringBuilder logBuffer = new StringBuilder();
        private bool isInitialized = false;
        
        protected override void Awake()
        {
            base.Awake();
            InitializeLogger();
        }
        
        /// <summary>
        /// 初始化日志系统
        /// </summary>
        private void InitializeLogger()
        {
            // Guards against opening a second writer or subscribing the callback twice on a
            // repeated call.
            if (isInitialized) return;
            
            try
            {
                // 获取持久化数据路径
                string logDirectory = Path.Combine(Application.persistentDataPath, "Logs");
                
                // 确保日志目录存在
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                
                // 清理旧日志文件
                CleanOldLogFiles(logDirectory);
                
                // 创建新的日志文件
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Names have one-second resolution and the writer opens in append mode, so two
                // starts within the same second share one file.
                string logFileName = $"GameLog_{timestamp}.txt";
                logFilePath = Path.Combine(logDirectory, logFileName);
                
                // 创建日志文件写入器
                logWriter = new StreamWriter(logFilePath, true, Encoding.UTF8);
                // Each WriteLine is pushed to the file at once, so lines written before a crash
                // are kept.
                logWriter.AutoFlush = true;
                
                // 注册Unity日志回调
                Application.logMessageReceived += OnLogMessageReceived;
                
                // Set before the header lines, which need only the writer, not this flag.
                isInitialized = true;
                
                // 记录启动信息
                WriteLogToFile("=== 游戏日志开始 ===");
                WriteLogToFile($"日志时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                WriteLogToFile($"Unity版本: {Application.unityVersion}");
                WriteLogToFile($"平台: {Application.platform}");
                WriteLogToFile($"设备: {SystemInfo.deviceModel}");
                WriteLogToFile($"操作系统: {SystemInfo.operatingSystem}");
                WriteLogToFile($"日志文件路径: {logFilePath}");
                WriteLogToFile("====================");
                
                Debug.Log($"[GameLogger] 日志系统已初始化，日志文件: {logFilePath}");
            }
            catch (Exception e)
            {
                // If the failure came before the writer was opened, logWriter stays null and every
                // later write is skipped.
                Debug.LogError($"[GameLogger] 初始化日志系统失败: {e.Message}");
            }
        }
        
        /// <summary>
        /// 清理旧日志文件
        /// </summary>
        private void CleanOldLogFiles(string logDirectory)
        {
            try
            {
                string[] logFiles = Directory.GetFiles(logDirectory, "GameLog_*.txt");
                
                // Example: with maxLogFiles 10 and 12 existing files, 12 - 10 + 1 = 3 of the
                // oldest are deleted, leaving 9 plus the new file, so 10.
                if (logFiles.Length >= maxLogFiles)
                {
                    // 按创建时间排序
                    System.Array.Sort(logFiles, (a, b) =>
                        File.GetCreationTime(a).CompareTo(File.GetCreationTime(b)));
                    
                    // 删除最旧的文件
                    int filesToDelete = logFiles.Length - maxLogFiles + 1;
                    for (int i = 0; i < filesToDelete; i++)
                    {
                        // A failed delete stops the remaining deletions through the catch below,
                        // but initialization still goes on.
                        File.Delete(logFiles[i]);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[GameLogger] 清理旧日志文件失败: {e.Message}");
            }
        }
        
        /// <summary>
        /// Unity日志消息回调
        /// </summary>
        private void OnLogMessageReceived(string logString, string stackTrace, LogType type)
        {
            // Also stops writes once OnDestroy has nulled the writer.
            if (!enableFileLogging || logWriter == null) return;
            
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            // Produces level tags such as ERROR or WARNING from the LogType name.
            string logType = type.ToString().ToUpper();
            string logEntry = $"[{timestamp}] [{logType}] {logString}";
            
            WriteLogToFile(logEntry);
            
            // 如果是错误、断言或异常，额外记录堆栈跟踪
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    WriteLogToFile($"[STACK TRACE]\n{stackTrace}");
                }
            }
        }
        
        /// <summary>
        /// 写入日志到文件
        /// </summary>
        private void WriteLogToFile(string message)
        {
            try
            {
                // The null-conditional call drops messages sent before the writer exists or after
                // shutdown.
                logWriter?.WriteLine(message);
            }
            catch (Exception e)
            {
                Debug.LogError($"[GameLogger] 写入日志失败: {e.Message}");
            }
        }
        
        /// <summary>
        /// 手动记录日志
        /// </summary>
        public void Log(string message)
        {
            if (logToConsole)
            {
                Debug.Log(message);
            }
            else
            {
                // Uses the same timestamp and level layout as the callback, so both paths look
                // alike in the file.
                WriteLogToFile($"[{DateTime.Now:HH:mm:ss.fff}] [LOG] {message}");
            }
        }
        
        /// <summary>
        /// 记录警告日志
        /// </summary>
        public void LogWarning(string message)
        {
            if (logToConsole)
            {
                Debug.LogWarning(message);
            }
            else
            {
                WriteLogToFile($"[{DateTime.Now:HH:mm:ss.fff}] [WARNING] {message}");
            }
        }
        
        /// <summary>
        /// 记录错误日志
        /// </summary>
        public void LogError(string message)
        {
            if (logToConsole)
            {
                Debug.LogError(message);
            }
            else
            {
                WriteLogToFile($"[{DateTime.Now:HH:mm:ss.fff}] [ERROR] {message}");
            }
        }
        
        /// <summary>
        /// 获取当前日志文件路径
        /// </summary>
        public string GetLogFilePath()
        {
            return logFilePath;
        }
        
        /// <summary>
        /// 强制刷新日志缓冲区
        /// </summary>
        public void Flush()
        {
            // With AutoFlush on, there is usually nothing left to write here.
            logWriter?.Flush();
        }
        
        /// <summary>
        /// 应用退出时关闭日志文件
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // 取消注册日志回调
            Application.logMessageReceived -= OnLogMessageReceived;
            
            // 关闭日志文件
            if (logWriter != null)
            {
                try
                {
                    // The end marker has to go in before Close, since later writes fail or are
                    // skipped.
                    WriteLogToFile("=== 游戏日志结束 ===");
                    logWriter.Close();
                    logWriter.Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogError($"[GameLogger] 关闭日志文件失败: {e.Message}");
                }
                // From here on, WriteLogToFile and the callback do nothing.
                logWriter = null;
            }
            
            // Cleared so a later call to InitializeLogger would not return early.
            isInitialized = false;
        }
    }
}
