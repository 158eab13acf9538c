/*
 * Helpers for Aras Innovator item work: splitting a sequence into fixed-size groups, deleting File
 * items by id, adding or removing a relationship under a parent item, and turning null or error
 * results into PwbException. CreateRelation and DeleteRelation pass each server result through
 * CheckItem and can replace the caller's source item, through its ref parameter, with the item the
 * server returned.
 */
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PwbArasCommon {
  static class CommonUtil {

    public static Boolean IsNullOrEmpty(string Str) {
      return string.IsNullOrEmpty(Str);
    }

    /// <summary>
    /// Lazily yields lists of chunkSize items, with the remainder last: five items with chunkSize 2
    /// give [a,b], [c,d], [e], and an empty source gives no lists. As this is an iterator, the
    /// argument checks run only when enumeration starts.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Partition<T>(IEnumerable<T> source, int chunkSize) {
      if (source == null) { throw new ArgumentNullException("source"); }
      if (chunkSize < 1) { throw new ArgumentException("CommonUtil.Partition -> Invalid chunk size: " + chunkSize); }

      IEnumerator<T> sourceEnumerator = source.GetEnumerator();
      IList<T> group = new List<T>();

      while (sourceEnumerator.MoveNext()) {
        group.Add(sourceEnumerator.Current);
        if (group.Count == chunkSize) {
          yield return group;
          group = new List<T>();
        }
      }

      if (group.Any()) {
        yield return group;
      }
    }

    public static void DeleteFiles (Innovator InnovatorObj, TempFileWriter Log, string FileToDelete) {

      if (!String.IsNullOrEmpty(FileToDelete))
      {
        // Only hex digits, single quotes, commas and whitespace may pass, because the value is
        // placed inside the quoted IN list; several ids are given as A1','B2.
        if (!Regex.IsMatch(FileToDelete, "^[0-9A-Fa-f',\\s]*$"))
        {
          throw new PwbException("Could not delete file(s). Invalid file id [" + FileToDelete + "]", "");
        }

        Item itmDelete = InnovatorObj.newItem("File", "delete");

        itmDelete.setAttribute("where", "[FILE].ID in ('" + FileToDelete + "')");
        Item itm = itmDelete.apply();
        if (itm.isError())
        {
          Log.WriteLine("CommonUtil.DeleteFiles ('" + FileToDelete + "') -> '" + itm.getErrorString() +"' / '" + itm.getErrorDetail() + "'",true);

          string FileDebugStr = "[" + FileToDelete + "]";
          throw new PwbException("Could not delete file(s). " + itm.getErrorString() + FileDebugStr, "");
        }
      }
    }

    /// <summary>
    /// Creates the specified PASThru relation depending on the type of the LeftItem ( Typed/Generic Document, Item, File)
    /// </summary>
    public static Item CreateRelation(Innovator InnovatorObj, ref Item LeftItem, Item RightItem, string PdmClass) {
      string LeftItemType = LeftItem.getType();
      string LeftItemId = LeftItem.getID();

      // add parent item properties in relations
      Item itmRelationParent = InnovatorObj.newItem(LeftItemType, "update");
      itmRelationParent.setID(LeftItemId);

      // -- create relation
      Item itmRelation;
      itmRelation = InnovatorObj.newItem(PdmClass, "add");
      
      
      itmRelation.setProperty("source_id", LeftItemId);
      if (RightItem != null)
      {
        itmRelation.setProperty("related_id", RightItem.getID());
      }

      // -- add relation to parent edit-item
      itmRelationParent.setAttribute("version", "0");
      // The relation is nested in an update of the left item, so one apply updates the parent and
      // creates the relation; the returned parent replaces LeftItem for the caller.
      itmRelationParent.addRelationship(itmRelation);

      // apply
      Item itmParent = itmRelationParent.apply();
      CheckItem(itmParent);
      LeftItem = itmParent;

      // Applies the relation item again with action get, so the returned item comes from a server
      // query on the properties set above rather than from the parent response.
      Item NewItem = itmRelation.apply("get");
      CheckItem(NewItem);
      return NewItem;
    }

    public static Item DeleteRelation(Innovator InnovatorObj, ref Item SourceItem, string RelationId, string RelationType, int IsNewVersion, bool UpdateSourceItem, out string AmlString, out string LogMsg) {
      // LogMsg and AmlString are only filled in here, not written anywhere.
      LogMsg = "CommonUtil.DeleteRelation -> left item:'" + SourceItem.getID() + "' / relation:'" + RelationId + "' (" + RelationType + "), UpdateSourceItem:"+ UpdateSourceItem.ToString();
      if (UpdateSourceItem) {
        // With UpdateSourceItem the delete is nested in an update of the source item, whose result
        // replaces SourceItem; version='0' is added only when IsNewVersion is non-zero.
        string Aml = string.Format("<AML><Item id='{0}' type='{1}' action='update' " 
          + (IsNewVersion == 0 ? "" : "version='0'") +" ><Relationships><Item id='{2}' type='{3}' action='delete' /></Relationships></Item></AML>",
          SourceItem.getID(), SourceItem.getType(), System.Security.SecurityElement.Escape(RelationId), System.Security.SecurityElement.Escape(RelationType));
        AmlString = Aml;
        Item itmSource = InnovatorObj.applyAML(Aml);
        CheckItem(itmSource);
        SourceItem = itmSource;
      }
      else {
        // Otherwise the relation item is deleted on its own and SourceItem is returned unchanged.
        string Aml = string.Format("<AML><Item id='{0}' type='{1}' action='delete' /></AML>",
          System.Security.SecurityElement.Escape(RelationId), System.Security.SecurityElement.Escape(RelationType));
        AmlString = Aml;
        Item itmSource = InnovatorObj.applyAML(Aml);
        CheckItem(itmSource);
      }

      return SourceItem;
    }



    public static void CheckItem(Item ItemObjToCheck) {
      CheckItem(ItemObjToCheck, null, null);

    }
    /// <summary>
    /// Throws PwbException for a null item or an error result; a given ErrorStringIfFailed is put
    /// in front of the server text, as in 'Save failed (server text)'.
    /// </summary>
    public static void CheckItem(Item ItemObjToCheck, string ErrorStringIfFailed, string InternalResponseString) {

      if (ItemObjToCheck == null) {
        throw new PwbException((ErrorStringIfFailed == null)? "Item does not exist" : "Item does not exist (" + ErrorStringIfFailed + ")","");
      }
      if (ItemObjToCheck.isError()) {
        string ErrorString = ItemObjToCheck.getErrorString();
        throw new PwbException((ErrorStringIfFailed == null) ? ErrorString : ErrorStringIfFailed + " (" + ErrorString + ")",
                                ItemObjToCheck, InternalResponseString);
      }

    }


  }

}
