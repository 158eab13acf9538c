/*
 * Runs checkOut, checkIn, promote, revise and createNewVersion end to end. Each test builds a
 * fresh store through Store, sends a CATIA request whose object list is built with O, and then
 * checks both the XML answer and the items the store now holds. LockedBy and RelationsLockedBy
 * read claims straight from the store, so a test sees what a request changed beyond what it
 * answered. Messages returns the raw pdmMessages markup and the tests match substrings of it, so
 * message texts must stay exactly as written, double spaces included.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Fixed ids let a test name the same items in the setup AML and in its requests; Asm is
        /// the assembly, and Cad1 and Cad2 are the two items in its CAD structure.
        /// </summary>
        const string Asm = "CA000000000000000000000000000001", Cad1 = "C0000000000000000000000000000001", Cad2 = "C0000000000000000000000000000002";
        /// <summary>
        /// Other is a second user whose claims and file changes admin's requests run into; Part is
        /// tied to Cad1 only; File is used only by the checksum test.
        /// </summary>
        const string Other = "EE000000000000000000000000000009", Part = "BB000000000000000000000000000001", File = "F0000000000000000000000000000001";

        /// <summary>An assembly with two parts in its CAD structure, a Part of the first, and a user other than admin.</summary>
        static Innovator Store()
        {
            var store = Host.NewStore();
            // Everything is added in one applyAML call, and Host.Aml fails the test if the store
            // answers with an error, so a broken fixture shows up here and not in a later
            // assertion. Only Cad1 gets a Part CAD relation, and all four items start in
            // Preliminary.
            Host.Aml(store, "<AML>"
                + "<Item type='User' action='add' id='" + Other + "'><login_name>other</login_name></Item>"
                + "<Item type='CAD' action='add' id='" + Asm + "'><item_number>ASM-1</item_number><classification>Mechanical/Assembly</classification><state>Preliminary</state></Item>"
                + "<Item type='CAD' action='add' id='" + Cad1 + "'><item_number>C-1</item_number><classification>Mechanical/Part</classification><state>Preliminary</state></Item>"
                + "<Item type='CAD' action='add' id='" + Cad2 + "'><item_number>C-2</item_number><classification>Mechanical/Part</classification><state>Preliminary</state></Item>"
                + "<Item type='CAD Structure' action='add'><source_id>" + Asm + "</source_id><related_id>" + Cad1 + "</related_id></Item>"
                + "<Item type='CAD Structure' action='add'><source_id>" + Asm + "</source_id><related_id>" + Cad2 + "</related_id></Item>"
                + "<Item type='Part' action='add' id='" + Part + "'><item_number>P-1</item_number><state>Preliminary</state></Item>"
                + "<Item type='Part CAD' action='add'><source_id>" + Part + "</source_id><related_id>" + Cad1 + "</related_id></Item>"
                + "</AML>");
            return store;
        }

        /// <summary>
        /// extra goes inside the opening tag, so it must begin with a space: O(Cad1,
        /// "/CAD/Mechanical/Part", " PwbCreateNewVersion='true'") yields &lt;o
        /// PwbCreateNewVersion='true'&gt; holding the OBID and Class attributes.
        /// </summary>
        static string O(string id, string cls, string extra = "") =>
            "<o" + extra + "><a name='OBID'>" + id + "</a><a name='Class'>" + cls + "</a></o>";

        /// <summary>
        /// Every request built here uses cadClient CATIA, information '-' and no serverConfig; only
        /// the family test builds its own request, for NX.
        /// </summary>
        static XmlElement Send(Innovator store, string function, string objects) =>
            Host.Send(store, "<request cadClient='CATIA'><function name='" + function + "' information='-'>" + objects + "</function></request>");

        /// <summary>
        /// The tests treat null as unclaimed. Because C# turns a null operand of string + into an
        /// empty string, a sum of several LockedBy calls equals "" only when none of the items is
        /// claimed.
        /// </summary>
        static string LockedBy(Innovator store, string type, string id) => store.getItemById(type, id).getProperty("locked_by_id");

        /// <summary>Who holds the two CAD Structure relations of the assembly and the Part CAD relation.</summary>
        static string RelationsLockedBy(Innovator store)
        {
            // Both gets go in one AML document and the result is read by position: indexes 0 and 1
            // are taken as Asm's two CAD Structure rows, and index 2 as the Part CAD row.
            // Concatenating the three claims gives admin+admin+admin when admin holds all three,
            // and "" when none is held.
            Item relations = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + Asm + "</source_id></Item>"
                + "<Item type='Part CAD' action='get'><source_id>" + Part + "</source_id></Item></AML>");
            return relations.getItemByIndex(0).getProperty("locked_by_id") + relations.getItemByIndex(1).getProperty("locked_by_id") + relations.getItemByIndex(2).getProperty("locked_by_id");
        }

        /// <summary>
        /// Only the first pdmMessages node is read; a response without one makes this throw and the
        /// test fail.
        /// </summary>
        static string Messages(XmlElement response) => response.SelectSingleNode("//pdmMessages").InnerXml;

        [Fact]
        public void CheckOutClaimsTheItemsWithTheirStructureAndPartAndCheckInUnclaimsThem()
        {
            var store = Store();
            // The test runs with UseBomPartStructure set to true; under it, claiming Cad1 is
            // expected to claim P-1 as well.
            Host.Setting(store, "UseBomPartStructure", "true");
            string admin = store.getUserID();
            // The same object list goes to checkOut and later to checkIn, so the check-in has to
            // undo exactly the claims made here.
            string objects = O(Asm, "/CAD/Mechanical/Assembly") + O(Cad1, "/CAD/Mechanical/Part");
            XmlElement response = Send(store, "checkOut", objects);

            Assert.Equal(admin + admin + admin, LockedBy(store, "CAD", Asm) + LockedBy(store, "CAD", Cad1) + LockedBy(store, "Part", Part));
            // Cad2 is in Asm's structure but not in the request: the assembly's CAD Structure
            // relations are claimed, but their related item is not.
            Assert.Null(LockedBy(store, "CAD", Cad2));
            Assert.Equal(admin + admin + admin, RelationsLockedBy(store));
            // The answer carries those two relations as r elements, and P-1 as an o element even
            // though the request never named it.
            Assert.Equal(2, response.SelectNodes("//r[a[@name='Class']='CAD Structure']").Count);
            Assert.NotNull(response.SelectSingleNode("//o[a[@name='OBID']='" + Part + "']"));
            Assert.Contains("PDM object 'ASM-1 (CAD/Mechanical/Assembly)'", Messages(response));
            Assert.Contains("PDM object 'P-1 (Part)'", Messages(response));

            Send(store, "checkIn", objects);
            // After checkIn no claim is left on items or relations; the sum of all-null claims is
            // "".
            Assert.Equal("", LockedBy(store, "CAD", Asm) + LockedBy(store, "CAD", Cad1) + LockedBy(store, "Part", Part) + RelationsLockedBy(store));
        }

        [Fact]
        public void CheckOutAsNewVersionClaimsANewGeneration()
        {
            var store = Store();
            // Only Cad1 carries the flag, so Cad1 is claimed as a new generation while Cad2 in the
            // same request is claimed as it is.
            XmlElement response = Send(store, "checkOut", O(Cad1, "/CAD/Mechanical/Part", " PwbCreateNewVersion='true'") + O(Cad2, "/CAD/Mechanical/Part"));

            // The new item is found by generation 2. Its config_id points back at Cad1, its
            // PwbSupersedes value names the item it replaced, and the old Cad1 is no longer
            // current.
            XmlNode claimed = response.SelectSingleNode("//o[a[@name='generation']='2']");
            Assert.Equal(Cad1, Host.Value((XmlElement)claimed, "a[@name='config_id']/@obid"));
            Assert.Equal(Cad1, Host.Value((XmlElement)claimed, "a/v[@name='PwbSupersedes']"));
            string newId = Host.Value((XmlElement)claimed, "a[@name='OBID']");
            Assert.Equal(store.getUserID(), LockedBy(store, "CAD", newId));
            Assert.Equal("0", store.getItemById("CAD", Cad1).getProperty("is_current"));
            Assert.Equal(store.getUserID(), LockedBy(store, "CAD", Cad2));
        }

        [Fact]
        public void CheckOutAsNewVersionClaimsANewGenerationAfterAnItemOfAnotherClass()
        {
            var store = Store();
            // The flagged object comes third, after a Part and an unflagged CAD item; the new
            // generation must still be made for Cad2.
            XmlElement response = Send(store, "checkOut", O(Part, "Part") + O(Cad1, "/CAD/Mechanical/Part") + O(Cad2, "/CAD/Mechanical/Part", " PwbCreateNewVersion='true'"));

            Assert.Equal(Cad2, Host.Value(response, "//o[a[@name='generation']='2']/a[@name='config_id']/@obid"));
            Assert.Equal("0", store.getItemById("CAD", Cad2).getProperty("is_current"));
        }

        [Fact]
        public void CheckOutRefusesAnItemClaimedByAnotherUserOrAChangedFile()
        {
            var store = Store();
            // Both parts point at one file whose stored checksum is abc and whose last change is
            // by Other, and Other already holds the assembly.
            Host.Aml(store, "<AML>"
                + "<Item type='File' action='add' id='" + File + "'><filename>c1.CATPart</filename><keyed_name>c1.CATPart</keyed_name><checksum>abc</checksum><modified_by_id>" + Other + "</modified_by_id></Item>"
                + "<Item type='CAD' action='edit' id='" + Cad1 + "'><native_file>" + File + "</native_file></Item>"
                + "<Item type='CAD' action='edit' id='" + Cad2 + "'><native_file>" + File + "</native_file></Item>"
                + "<Item type='CAD' action='edit' id='" + Asm + "'><locked_by_id>" + Other + "</locked_by_id></Item>"
                + "</AML>");
            // Builds the PwbInfo list that carries the client's checksum for an object's file.
            string checksum(string value) => "<a name='PwbInfo' type='GenericNameValueList'><v name='PwbFileChecksum'>" + value + "</v></a>";
            // Cad1 reports xyz, which differs from the stored abc, so it is refused with a message
            // naming the modifier by login name. Cad2 reports abc, which matches, so it is
            // claimed. The request carries on past each refusal, so one answer holds both failures
            // and the claim.
            XmlElement response = Send(store, "checkOut", O(Asm, "/CAD/Mechanical/Assembly")
                + "<o><a name='OBID'>" + Cad1 + "</a><a name='Class'>/CAD/Mechanical/Part</a>" + checksum("xyz") + "</o>"
                + "<o><a name='OBID'>" + Cad2 + "</a><a name='Class'>/CAD/Mechanical/Part</a>" + checksum("abc") + "</o>");

            Assert.Contains("Failed to claim ASM-1", Messages(response));
            Assert.Contains("CAD 'ASM-1' is locked by another user.", Messages(response));
            // The refused assembly keeps Other's claim.
            Assert.Equal(Other, LockedBy(store, "CAD", Asm));
            Assert.Contains("The document 'c1.CATPart' can not be locked because it was modified by 'other'!", Messages(response));
            Assert.Null(LockedBy(store, "CAD", Cad1));
            Assert.Equal(store.getUserID(), LockedBy(store, "CAD", Cad2));
        }

        [Fact]
        public void PromoteMovesEachItemToTheNextStateOfTheSettingsAndAReleasedPartRevises()
        {
            var store = Store();
            // Cad1 and P-1 both start in Preliminary; each promote moves them one step, to In
            // Review and then, in the second request, to Released.
            XmlElement response = Send(store, "promote", O(Cad1, "/CAD/Mechanical/Part") + O(Part, "Part"));
            Assert.Equal("In Review", store.getItemById("CAD", Cad1).getProperty("state"));
            Assert.Equal("In Review", Host.Value(response, "//o[a[@name='OBID']='" + Part + "']/a[@name='state']"));
            // The expected text has two spaces after Promoted, and Contains compares exactly.
            Assert.Contains("Promoted  P-1 (Part) to life cycle state 'In Review'.", Messages(response));

            response = Send(store, "promote", O(Cad1, "/CAD/Mechanical/Part") + O(Part, "Part"));
            Assert.Equal("Released", store.getItemById("CAD", Cad1).getProperty("state"));
            Assert.Equal("Released", store.getItemById("Part", Part).getProperty("state"));

            // P-1 is Released now, so it can be revised. The new generation has its own OBID, so
            // it is found through config_id, and its major_rev is B.
            response = Send(store, "revise", O(Part, "Part"));
            Assert.Equal("B", Host.Value(response, "//o[a[@name='config_id']/@obid='" + Part + "' and a[@name='generation']='2']/a[@name='major_rev']"));
        }

        [Fact]
        public void ReviseMakesTheNextRevisionAndCreateNewVersionTheNextGeneration()
        {
            var store = Store();
            // Revise needs a released item, so Cad1 is set to Released with is_released 1 first.
            Host.Aml(store, "<AML><Item type='CAD' action='edit' id='" + Cad1 + "'><state>Released</state><is_released>1</is_released></Item></AML>");
            XmlElement response = Send(store, "revise", O(Cad1, "/CAD/Mechanical/Part"));
            XmlElement revised = (XmlElement)response.SelectSingleNode("//o[a[@name='generation']='2']");
            // The revision makes generation 2 in Cad1's config_id with major_rev B and leaves the
            // old Cad1 not current.
            Assert.Equal("B", Host.Value(revised, "a[@name='major_rev']"));
            Assert.Equal(Cad1, Host.Value(revised, "a[@name='config_id']/@obid"));
            Assert.Equal("0", store.getItemById("CAD", Cad1).getProperty("is_current"));
            Assert.Contains("Revised PDM object 'C-1 (CAD/Mechanical/Part)'.", Messages(response));

            // Cad2 is still Preliminary: its generation 2 keeps major_rev A, so a new version adds
            // a generation without a new revision.
            response = Send(store, "createNewVersion", O(Cad2, "/CAD/Mechanical/Part") + O(Part, "Part"));
            Assert.Equal("A", Host.Value(response, "//o[a[@name='config_id']/@obid='" + Cad2 + "' and a[@name='generation']='2']/a[@name='major_rev']"));
            Assert.NotNull(response.SelectSingleNode("//o[a[@name='config_id']/@obid='" + Part + "' and a[@name='generation']='2']"));
            Assert.Contains("Created new version of PDM object 'P-1 (Part)'.", Messages(response));
        }

        [Fact]
        public void ReviseReportsAFailureThatIsNoPwbException()
        {
            var store = Store();
            // With ReviseAs set to this value, the revise of the released Cad1 fails.
            Host.Setting(store, "ReviseAs", "Revise Admins");
            Host.Aml(store, "<AML><Item type='CAD' action='edit' id='" + Cad1 + "'><state>Released</state><is_released>1</is_released></Item></AML>");
            XmlElement response = Send(store, "revise", O(Cad1, "/CAD/Mechanical/Part"));
            // Host.Send does not catch, so the test only gets here if the failure comes back as an
            // ERROR pdmMessage rather than as an exception out of Send.
            Assert.NotNull(response.SelectSingleNode("//pdmMessage[@type='ERROR']"));
        }

        [Fact]
        public void ReviseOfAFamilyTemplateAnswersEachFamilyMemberOnce()
        {
            var store = Store();
            // Cad1 becomes a released family template, and Cad2 gets a Family CAD Structure
            // relation to it; Asm keeps its plain relation to Cad1.
            Host.Aml(store, "<AML><Item type='CAD' action='edit' id='" + Cad1 + "'><classification>Mechanical/Partfamily</classification><state>Released</state><is_released>1</is_released></Item>"
                + "<Item type='CAD Structure' action='add'><source_id>" + Cad2 + "</source_id><related_id>" + Cad1 + "</related_id><classification>Family</classification></Item></AML>");
            XmlElement response = Host.Send(store, "<request cadClient='NX' serverConfig='Configuration'><function name='revise' information='-'>" + O(Cad1, "/CAD/Mechanical/Partfamily") + "</function></request>");
            // Cad2 must appear exactly once in the answer.
            Assert.Equal(1, response.SelectNodes("//o[a[@name='OBID']='" + Cad2 + "']").Count);
        }

        [Fact]
        public void PromoteAndReviseRefuseItemsOutsideTheirRules()
        {
            var store = Store();
            Host.Aml(store, "<AML><Item type='CAD' action='edit' id='" + Cad1 + "'><state>Released</state><is_released>1</is_released></Item></AML>");
            XmlElement response = Send(store, "promote", O(Cad1, "/CAD/Mechanical/Part"));
            // A Released item is refused by promote and keeps its state.
            Assert.Contains("C-1 (CAD/Mechanical/Part) can not be promoted from life cycle state 'Released'.", Messages(response));
            Assert.Equal("Released", store.getItemById("CAD", Cad1).getProperty("state"));

            // This first revise succeeds and leaves Cad1 not current, so the next revise of Cad1
            // finds a newer revision on the server.
            Send(store, "revise", O(Cad1, "/CAD/Mechanical/Part"));
            response = Send(store, "revise", O(Cad1, "/CAD/Mechanical/Part") + O(Cad2, "/CAD/Mechanical/Part"));
            Assert.Contains("Newer item revision exists on server for: C-1", Messages(response));
            // Cad2 is refused for being in Preliminary; with both objects refused, the answer
            // holds no o at all.
            Assert.Contains("The application must be in a released state for this action. Current state: Preliminary", Messages(response));
            Assert.Null(response.SelectSingleNode("//o"));
        }
    }
}
