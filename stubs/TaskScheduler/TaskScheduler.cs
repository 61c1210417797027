// Stand-in for the Windows Task Scheduler's COM interop (namespace TaskScheduler): only the members
// the control panel calls. Registered tasks are kept as files in a folder on disk, so they last
// from one run to the next; the stand-in keeps them but does not run them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TaskScheduler
{
    /// <summary>
    /// Keeps each registered task as a text file in a TaskScheduler\Tasks folder under the common
    /// application data folder, named after the task with the extension .task. The file has one
    /// key=value line per setting, one Trigger line per trigger with its fields split by '|', and
    /// one Exec line per action. Registering a task writes its file and replaces any file of the
    /// same name. Setting Enabled rewrites the file. GetTasks rereads every file, so the tasks
    /// persist between runs. Connect only creates the folder, so it has to run before any folder
    /// call.
    /// </summary>
    public enum _TASK_TRIGGER_TYPE2 { TASK_TRIGGER_DAILY = 2, TASK_TRIGGER_WEEKLY = 3 }

    public enum _TASK_ACTION_TYPE { TASK_ACTION_EXEC = 0 }

    public enum _TASK_RUNLEVEL { TASK_RUNLEVEL_LUA = 0, TASK_RUNLEVEL_HIGHEST = 1 }

    public enum _TASK_CREATION { TASK_CREATE_OR_UPDATE = 6 }

    public enum _TASK_LOGON_TYPE { TASK_LOGON_SERVICE_ACCOUNT = 5 }

    public interface ITaskService
    {
        void Connect(object serverName, object user, object domain, object password);
        ITaskFolder GetFolder(string path);
        ITaskDefinition NewTask(int flags);
    }

    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);
        void DeleteTask(string name, int flags);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId,
            object password, _TASK_LOGON_TYPE logonType, object sddl);
    }

    public interface IRegisteredTaskCollection : IEnumerable
    {
    }

    public interface IRegisteredTask
    {
        string Name { get; }
        ITaskDefinition Definition { get; }
        bool Enabled { get; set; }
    }

    public interface ITaskDefinition
    {
        TriggerCollection Triggers { get; }
        ActionCollection Actions { get; }
        RegistrationInfo RegistrationInfo { get; }
        TaskSettings Settings { get; }
        Principal Principal { get; }
    }

    public interface ITrigger
    {
        _TASK_TRIGGER_TYPE2 Type { get; }
        bool Enabled { get; set; }
        string StartBoundary { get; set; }
    }

    public interface IWeeklyTrigger : ITrigger
    {
        short DaysOfWeek { get; set; }
        short WeeksInterval { get; set; }
    }

    public interface IExecAction
    {
        string Path { get; set; }
    }

    /// <summary>
    /// The scheduler service; its root folder "\" is a folder on disk.
    /// </summary>
    public class TaskScheduler : ITaskService
    {
        public static readonly string TasksDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler", "Tasks");

        public void Connect(object serverName, object user, object domain, object password)
        {
            Directory.CreateDirectory(TasksDirectory);
        }

        public ITaskFolder GetFolder(string path)
        {
            // In this stub any path returns the same single folder on disk. The Task Scheduler
            // instead fails for a folder that does not exist.
            return new TaskFolder();
        }

        public ITaskDefinition NewTask(int flags)
        {
            return new TaskDefinition();
        }
    }

    public class TaskFolder : ITaskFolder
    {
        public IRegisteredTaskCollection GetTasks(int flags)
        {
            RegisteredTaskCollection tasks = new RegisteredTaskCollection();
            foreach (string file in Directory.GetFiles(TaskScheduler.TasksDirectory, "*.task"))
            {
                tasks.Add(RegisteredTask.Load(file));
            }
            return tasks;
        }

        public void DeleteTask(string name, int flags)
        {
            // In this stub a name that has no task file is ignored, because File.Delete does not
            // throw for a missing file. The Task Scheduler instead fails for a task it does not
            // have.
            File.Delete(RegisteredTask.FileOf(name));
        }

        /// <summary>
        /// Saves the task under its name, replacing one of the same name.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId,
            object password, _TASK_LOGON_TYPE logonType, object sddl)
        {
            RegisteredTask task = new RegisteredTask(path, (TaskDefinition)definition);
            task.Save();
            return task;
        }
    }

    public class RegisteredTaskCollection : List<IRegisteredTask>, IRegisteredTaskCollection
    {
    }

    public class RegisteredTask : IRegisteredTask
    {
        private TaskDefinition _definition;

        public RegisteredTask(string name, TaskDefinition definition)
        {
            Name = name;
            _definition = definition;
        }

        public string Name { get; private set; }

        public ITaskDefinition Definition
        {
            get { return _definition; }
        }

        public bool Enabled
        {
            get { return _definition.Settings.Enabled; }
            set
            {
                _definition.Settings.Enabled = value;
                Save();
            }
        }

        internal static string FileOf(string name)
        {
            return Path.Combine(TaskScheduler.TasksDirectory, name + ".task");
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            lines.Add("Enabled=" + _definition.Settings.Enabled);
            lines.Add("Author=" + _definition.RegistrationInfo.Author);
            lines.Add("Date=" + _definition.RegistrationInfo.Date);
            lines.Add("Description=" + _definition.RegistrationInfo.Description);
            lines.Add("RunLevel=" + _definition.Principal.RunLevel);
            lines.Add("Context=" + _definition.Actions.Context);
            foreach (Trigger trigger in _definition.Triggers)
            {
                lines.Add("Trigger=" + trigger.Type + "|" + trigger.Enabled + "|" + trigger.StartBoundary + "|" + trigger.DaysOfWeek + "|" + trigger.WeeksInterval);
            }
            foreach (ExecAction action in _definition.Actions)
            {
                lines.Add("Exec=" + action.Path);
            }
            File.WriteAllLines(FileOf(Name), lines.ToArray());
        }

        internal static RegisteredTask Load(string file)
        {
            TaskDefinition definition = new TaskDefinition();
            foreach (string line in File.ReadAllLines(file))
            {
                int iEquals = line.IndexOf('=');
                string sValue = line.Substring(iEquals + 1);
                switch (line.Substring(0, iEquals))
                {
                    case "Enabled": definition.Settings.Enabled = bool.Parse(sValue); break;
                    case "Author": definition.RegistrationInfo.Author = sValue; break;
                    case "Date": definition.RegistrationInfo.Date = sValue; break;
                    case "Description": definition.RegistrationInfo.Description = sValue; break;
                    case "RunLevel": definition.Principal.RunLevel = (_TASK_RUNLEVEL)Enum.Parse(typeof(_TASK_RUNLEVEL), sValue); break;
                    case "Context": definition.Actions.Context = sValue; break;
                    case "Exec": ((IExecAction)definition.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC)).Path = sValue; break;
                    case "Trigger":
                        string[] parts = sValue.Split('|');
                        Trigger trigger = (Trigger)definition.Triggers.Create((_TASK_TRIGGER_TYPE2)Enum.Parse(typeof(_TASK_TRIGGER_TYPE2), parts[0]));
                        trigger.Enabled = bool.Parse(parts[1]);
                        trigger.StartBoundary = parts[2];
                        trigger.DaysOfWeek = short.Parse(parts[3]);
                        trigger.WeeksInterval = short.Parse(parts[4]);
                        break;
                }
            }
            return new RegisteredTask(Path.GetFileNameWithoutExtension(file), definition);
        }
    }

    public class TaskDefinition : ITaskDefinition
    {
        public TaskDefinition()
        {
            Triggers = new TriggerCollection();
            Actions = new ActionCollection();
            RegistrationInfo = new RegistrationInfo();
            Settings = new TaskSettings() { Enabled = true };
            Principal = new Principal();
        }

        public TriggerCollection Triggers { get; private set; }
        public ActionCollection Actions { get; private set; }
        public RegistrationInfo RegistrationInfo { get; private set; }
        public TaskSettings Settings { get; private set; }
        public Principal Principal { get; private set; }
    }

    public class TriggerCollection : List<ITrigger>
    {
        public ITrigger Create(_TASK_TRIGGER_TYPE2 type)
        {
            Trigger trigger = new Trigger(type);
            Add(trigger);
            return trigger;
        }
    }

    /// <summary>
    /// A daily or weekly trigger; days and weeks count only for a weekly one.
    /// </summary>
    public class Trigger : IWeeklyTrigger
    {
        public Trigger(_TASK_TRIGGER_TYPE2 type)
        {
            Type = type;
            Enabled = true;
            StartBoundary = "";
        }

        public _TASK_TRIGGER_TYPE2 Type { get; private set; }
        public bool Enabled { get; set; }
        public string StartBoundary { get; set; }
        public short DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
    }

    public class ActionCollection : List<IExecAction>
    {
        public string Context { get; set; }

        public IExecAction Create(_TASK_ACTION_TYPE type)
        {
            ExecAction action = new ExecAction();
            Add(action);
            return action;
        }
    }

    public class ExecAction : IExecAction
    {
        public string Path { get; set; }
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; }
    }

    public class Principal
    {
        public _TASK_RUNLEVEL RunLevel { get; set; }
    }
}
