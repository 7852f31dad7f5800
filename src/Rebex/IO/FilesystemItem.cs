/*
 * Describes a file system item: its type, attributes, name, length and times. A value that was
 * not given stays unset, and Fields tells which ones were given, so an item built from a client's
 * attribute request changes only what the client sent.
 */
using System;

namespace Rebex.IO
{
	internal class FilesystemItem
	{
		private readonly FilesystemItemFields fields;
		private readonly ItemType type;
		private readonly FilesystemItemAttributes attributes;
		private readonly string name;
		private readonly long length;
		private readonly DateTime created;
		private readonly DateTime modified;
		private readonly DateTime accessed;

		public FilesystemItem(ItemType? type, FilesystemItemAttributes? attributes, string name, long? length, DateTime? created, DateTime? modified, DateTime? accessed)
		{
			if (type.HasValue) this.type = type.Value;
			if (attributes.HasValue) { this.attributes = attributes.Value; fields |= FilesystemItemFields.Attributes; }
			this.name = name;
			if (length.HasValue) { this.length = length.Value; fields |= FilesystemItemFields.Length; }
			if (created.HasValue) { this.created = created.Value; fields |= FilesystemItemFields.Created; }
			if (modified.HasValue) { this.modified = modified.Value; fields |= FilesystemItemFields.Modified; }
			if (accessed.HasValue) { this.accessed = accessed.Value; fields |= FilesystemItemFields.Accessed; }
		}

		public FilesystemItemFields Fields { get { return fields; } }
		public ItemType Type { get { return type; } }
		public FilesystemItemAttributes Attributes { get { return attributes; } }
		public string Name { get { return name; } }
		public long Length { get { return length; } }
		public DateTime Created { get { return created; } }
		public DateTime Modified { get { return modified; } }
		public DateTime Accessed { get { return accessed; } }
	}
}
