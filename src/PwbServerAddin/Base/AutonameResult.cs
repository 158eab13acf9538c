/*
 * Holds an item number and a filename, both starting as empty strings.
 */
namespace PwbServerAddin.Base
{
  class AutonameResult
  {
    public string Itemnumber = "";
    public string Filename = "";
  }
}
