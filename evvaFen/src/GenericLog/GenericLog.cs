namespace GenericLog
{
    /// <summary>Enum defines Exceptions used in Trace </summary>
    public enum enLogLevel
    {
        /// <summary>
        /// TraceIn to Error take the implicit values 0 to 4. NoLogging, Critical and User are fixed
        /// at 99, 100 and 101, so inserting a member before them shifts only the first five.
        /// </summary>
        TraceIn, /// <summary>tracein</summary>
        TraceOut,/// <summary>traceout</summary>
        Information,/// <summary>info</summary>
        Warning,/// <summary>warn</summary>
        Error,/// <summary>error</summary>
        NoLogging = 99,/// <summary> Nothing </summary>
        Critical = 100,/// <summary> Critical </summary>
        User = 101/// <summary> user defined</summary>
    }

    public enum enNodeLogName
    {
        /// <summary>
        /// Values run from 0 to 10 in declaration order, so reordering members changes their
        /// numbers.
        /// </summary>
        ApplicationName, ///<summary>application name</summary>
        Identity,///<summary>identity</summary>
        SubIdentity,///<summary>sub identity</summary>
        TimeStamp,///<summary>time stamp</summary>
        Process,///<summary>process</summary>
        User,///<summary>user</summary>
        Message,///<summary>message</summary>
        LogEntry,///<summary>log entry</summary>
        LogLevel,///<summary>log level</summary>
        LogFile,///<summary>log file</summary>
        ThreadId,///<summary>thread id</summary>
    }

    /// <summary> xml escape methods supported </summary>
    public enum enXmlEscape
    {
        /// <summary>
        /// None is 0, so an unset enXmlEscape means no escaping.
        /// </summary>
        None, /// <summary>none</summary>
        CData,/// <summary>c data</summary>
        Ampersand /// <summary> amepersand </summary>
    }

    /// <summary>
    /// log output types
    /// </summary>
    public enum enLogType
    {
        /// <summary>
        /// XmlFile is 0, so it is the default enLogType.
        /// </summary>
        XmlFile, /// <summary>xml</summary>
        EventLog/// <summary>event</summary>
    }
}
