/*
 * Message describing a change to entities of a named kind: the changed objects, the type and
 * source of the change, and optionally the object that dispatched it.
 */
using System;
using System.Collections.Generic;

namespace Paprika.Misc
{
	public class EntityUpdatedMessage
	{
		public string EntityName
		{
			get;
			set;
		}

		public List<object> ChangedEntities
		{
			get;
			set;
		}

		public ChangeSource Source
		{
			get;
			set;
		}

		public ChangeType Type
		{
			get;
			set;
		}

		/// <summary>
		/// Stays null when the constructor's last argument is omitted.
		/// </summary>
		public object DispatchingSource
		{
			get;
			set;
		}
		
		public EntityUpdatedMessage(string entityName, List<Object> entities, ChangeType type, ChangeSource source, Object dispatchingSource = null)
		{
			EntityName = entityName;
			ChangedEntities = entities;
			Type = type;
			Source = source;
			DispatchingSource = dispatchingSource;
		}
	}
}
