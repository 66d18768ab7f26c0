// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK,
        InvalidInput,
        KeyNotFound,
        DuplicateRecordName,
        InvalidBlockName,
        BadDwgHeader,
        NotInDatabase,
        AlreadyInDb,
        WasErased,
        NullObjectId,
        NullObjectPointer,
        InvalidObjectId,
        UnknownHandle,
        NoActiveTransactions,
    }

    /// <summary>An error reported by the host.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public Exception(ErrorStatus errorStatus, string message) : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Marks a method as a command; the host runs it when its name is typed.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>Names the class whose methods carry the commands of the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>Names the class the host creates and initializes when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>The entry points of a plug-in.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
