// Stand-in for the logger mod: lines at or above the log's level go to the host's log.
using UnityEngine;

namespace KSP_Log
{
    public class Log
    {
        public enum LEVEL { ERROR = 1, WARNING = 2, INFO = 3 }
        private readonly string title;
        public LEVEL level;
        public Log(string title, LEVEL level) { this.title = title; this.level = level; }
        public void Warning(string message) { if (level >= LEVEL.WARNING) Debug.LogWarning(title + ": " + message); }
        public void Info(string message) { if (level >= LEVEL.INFO) Debug.Log(title + ": " + message); }
    }
}
