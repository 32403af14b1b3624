/*
 * Holds a dial prefix, parameter name and DN name, with no prefix at first.
 */
namespace CallHistoryReceiver {
  internal struct DialCodesInfo {
    internal string Prefix, PrmName, DNName;

    internal DialCodesInfo(string param_name, string dnn) {
      Prefix = null;
      PrmName = param_name;
      DNName = dnn;
    }
  }
}
