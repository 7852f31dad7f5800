/*
 * Logger of one object: writes lines tagged with the object's type and id to a log writer. With
 * no writer Level is Off, so nothing is formatted or written.
 */
using System;
using Rebex;

namespace dalvino
{
    internal class ObjectLogger
    {
        private readonly Type objectType;
        private readonly int objectId;
        private readonly ILogWriter writer;

        public ObjectLogger(Type objectType, int objectId, ILogWriter writer)
        {
            this.objectType = objectType;
            this.objectId = objectId;
            this.writer = writer;
        }

        public LogLevel Level
        {
            get { return writer != null ? writer.Level : LogLevel.Off; }
        }

        public void Write(LogLevel level, string area, string message)
        {
            if (writer != null && level >= writer.Level)
            {
                writer.Write(level, objectType, objectId, area, message);
            }
        }
    }
}
