/*
 * Holds a key entry's id, number, value and BLFType; the parameterless constructor marks id and
 * number as undefined with "-1".
 */
namespace SOLLAVEX.Configuration.Templates;

public class BLF
{
  public const string QueueLoggedOut = "LOGGEDOUTQUEUE";
  public const string QueueLoggedIn = "LOGGEDINQUEUE";

  public BLF()
  {
    var undefinedId = "-1";
    BLFID = undefinedId;
    Number = undefinedId;
    BLFValue = "";
    Type = BLFType.BLF;
  }

  /// <summary>
  /// Arguments map in order to Number, BLFValue, then BLFID.
  /// </summary>
  public BLF(BLFType type, string number, string blfValue, string blfId)
  {
    Type = type;
    Number = number;
    BLFValue = blfValue;
    BLFID = blfId;
  }

  public string BLFID { get; set; }
  public string BLFValue { get; set; }
  public string Number { get; set; }
  public BLFType Type { get; set; }
}
