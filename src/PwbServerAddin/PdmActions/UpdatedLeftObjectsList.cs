using System.Collections.Generic;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// small class to hold information about deleted relations in a dictionary,
	/// ordered by their "parent object (left object)"
	/// </summary>
	class UpdatedLeftObjectsList
	{
		private IDictionary<string, LeftObjectInfo> _LeftObjectInfos;

		public UpdatedLeftObjectsList()
		{
			_LeftObjectInfos = new Dictionary<string, LeftObjectInfo>();
		}

		public void AddDeletedRelationInfo(string LeftObjId, string DeletedRelId, DeletedRelationInfo DeletedRelationInfoObj)
		{
			LeftObjectInfo tmpLeftObjectInfo = null;
			//check if there is already an entry for the left object
			if (_LeftObjectInfos.ContainsKey(LeftObjId))
			{
				tmpLeftObjectInfo = _LeftObjectInfos[LeftObjId];
			}
			else
			{
				tmpLeftObjectInfo = new LeftObjectInfo();
				_LeftObjectInfos.Add(LeftObjId, tmpLeftObjectInfo);
			}
		
			//add the new relation info
			
			tmpLeftObjectInfo.DeletedRelationInfos.Add(DeletedRelId, DeletedRelationInfoObj);
		}

		public IDictionary<string, LeftObjectInfo> LeftObjectInfos { get => _LeftObjectInfos; set => _LeftObjectInfos = value; }
	}
}
