/*
 * Collects, for one left object, the deleted relations keyed by relation ID.
 * UpdatedLeftObjectsList adds entries through the DeletedRelationInfos property, and a repeated
 * relation ID makes Dictionary.Add throw.
 */
using System.Collections.Generic;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// small class to hold a list of deleted relations for a specific object
	/// </summary>
	class LeftObjectInfo
	{
		private IDictionary<string, DeletedRelationInfo> _DeletedRelationInfos;

		public LeftObjectInfo()
		{
			_DeletedRelationInfos = new Dictionary<string, DeletedRelationInfo>();
		}

		private void AddDeletedRelationInfo(string DeletedRelationId, DeletedRelationInfo DeletedRelationInfoObj)
		{
			_DeletedRelationInfos.Add(DeletedRelationId, DeletedRelationInfoObj);
		}

		public IDictionary<string, DeletedRelationInfo> DeletedRelationInfos { get => _DeletedRelationInfos; set => _DeletedRelationInfos = value; }


		/// <summary>
		/// Returns whichever value the dictionary enumerates first, or null when it has no entries.
		/// </summary>
		public DeletedRelationInfo GetFirstDeletedRelationInfoObj()
		{
			if (_DeletedRelationInfos.Count == 0)
				return null;

			foreach (DeletedRelationInfo deletedRelationInfo in _DeletedRelationInfos.Values)
			{
				return deletedRelationInfo;
			}

			return null;
		}
	}
}
