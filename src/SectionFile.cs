/*
 * Pairs a file record id with the id of the section record it belongs to.
 */
using System;

namespace QUASAREL.Core
{
	public class SectionFile
	{
		public Guid FileId { get; set; }
		public Guid ParentId { get; set; }
	}
}
