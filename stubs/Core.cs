// Stand-in for the host application (Melmedex.Core, its data model and its session), which can't be
// had here. It holds only what the add-in calls, plainly: a project that keeps its containers, a
// session that keeps the messages published to it, and containers whose properties can be read.
using System;
using System.Collections.Generic;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging;

namespace Melmedex.Core
{
    /// <summary>
    /// The context of the command that runs now. The stand-in has one context for writing, commands
    /// and queries alike; a caller may set a new one to start from an empty project.
    /// </summary>
    public static class CurrentContext
    {
        public static HostContext AsWriteContext { get; set; } = new HostContext();

        public static HostContext AsCommandContext => AsWriteContext;

        public static HostContext AsQueryContext => AsWriteContext;
    }

    /// <summary>
    /// A message published to the user: its type, text and the container it concerns, if any.
    /// </summary>
    public record PublishedMessage(MessageType Type, string Text, DataReference Container);

    public static class Session
    {
        /// <summary>
        /// Every message published so far, oldest first.
        /// </summary>
        public static List<PublishedMessage> Messages { get; } = new List<PublishedMessage>();

        public static void PublishMessage(HostContext context, MessageType type, string source, string details,
                                          string message, string helpTopic)
        {
            Messages.Add(new PublishedMessage(type, message, null));
        }
    }
}

namespace Melmedex.Core.Locale
{
    public static class Message
    {
        /// <summary>
        /// The stand-in has no translations: the text comes back as given.
        /// </summary>
        public static string Format(string text)
        {
            return text;
        }
    }
}

namespace Melmedex.Core.Commands
{
    /// <summary>
    /// Gives access to the project, and write locks on its containers.
    /// </summary>
    public class HostContext : IWriteLockContainer
    {
        public Project Project { get; } = new Project();

        /// <summary>
        /// The stand-in runs one command at a time, so the lock guards nothing.
        /// </summary>
        public IDisposable ContainerWriteLock(DataReference containerReference)
        {
            return new WriteLock();
        }

        private sealed class WriteLock : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace Melmedex.Core.DataModel
{
    public interface IWriteLockContainer
    {
        IDisposable ContainerWriteLock(DataReference containerReference);
    }

    /// <summary>
    /// Points at a data object.
    /// </summary>
    public class DataReference
    {
        public DataReference(DataObjectContainer container)
        {
            Container = container;
        }

        public DataObjectContainer Container { get; }
    }

    /// <summary>
    /// The containers of the project, in the order they were added.
    /// </summary>
    public class Project
    {
        private readonly List<DataObjectContainer> containers = new List<DataObjectContainer>();

        public IReadOnlyList<DataObjectContainer> Containers => containers;

        public void AddContainer(DataObjectContainer container, string name, object key)
        {
            container.Name = name;
            containers.Add(container);
        }

        public void RemoveContainer(DataReference containerReference, HostContext commandContext)
        {
            containers.Remove(containerReference.Container);
        }
    }
}

namespace Melmedex.Core.DataModel.DataObjects
{
    /// <summary>
    /// A data object of a type, with a name and named properties.
    /// </summary>
    public class DataObjectContainer
    {
        public DataObjectContainer(string typeName)
        {
            TypeName = typeName;
            ContainerReference = new DataReference(this);
        }

        public string TypeName { get; }

        public string Name { get; set; }

        public DataReference ContainerReference { get; }

        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}

namespace Melmedex.Core.Messaging
{
    public enum MessageType
    {
        Error,
        Warning
    }
}

namespace Melmedex.Utilities
{
    public class ApplicationConfiguration
    {
        public static ApplicationConfiguration DefaultConfiguration { get; } = new ApplicationConfiguration();

        public bool IsRuntimeMono => Type.GetType("Mono.Runtime") != null;
    }
}
