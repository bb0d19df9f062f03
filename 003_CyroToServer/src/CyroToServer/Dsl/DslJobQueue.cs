using System.Collections.Concurrent;

namespace CyroTo.Server.Dsl;

public enum JobState { Running, Done, Failed, Canceled }

public enum JournalLevel { Info, Success, Warning, Error }
