/*
 * Holds a deleted relation together with the original input data of its object; both are fixed at
 * construction. It also holds a result item and result PdmObject, which can be replaced later
 * through their setters.
 */
using PwbServerAddin.Base;
using Aras.IOM;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// small class to hold information about deleted relations
	/// </summary>
	class DeletedRelationInfo
	{
		private PdmRelation _DeletedPdmRelation;
		private Item _ResultItem;
		private PdmObject _ResultPdmObject;
		private ObjectInputData _OriginalObjectData;

		public DeletedRelationInfo(PdmRelation DeletedPdmRelation, ObjectInputData OriginalObjectData, Item ResultItem, PdmObject ResultPdmObject)
		{
			_DeletedPdmRelation = DeletedPdmRelation;
			_ResultItem = ResultItem;
			_ResultPdmObject = ResultPdmObject;
			_OriginalObjectData = OriginalObjectData;
		}

		public PdmRelation DeletedPdmRelation { get => _DeletedPdmRelation; }

		public Item ResultItem { get => _ResultItem; set => _ResultItem = value; }

		public PdmObject ResultPdmObject { get => _ResultPdmObject; set => _ResultPdmObject = value; }

		public ObjectInputData OriginalObjectData { get => _OriginalObjectData; }
	}
}
