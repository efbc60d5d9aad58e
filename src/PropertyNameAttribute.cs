/*
 * Marks a property with one explicit name string, read back through Name.
 */
using System;

namespace QuareFen.Configuration
{
	[AttributeUsageAttribute(AttributeTargets.Property, AllowMultiple = false)]
	public class PropertyNameAttribute : Attribute
	{
		public PropertyNameAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
