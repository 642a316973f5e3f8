// Stand-in for ZalmeVan.FocusNet's exception (the maker's device library, not served).
namespace ZalmeVan.FocusNet.CustomExceptions;

public class ConnectionAttemptFailedError(string message) : Exception(message);
