/*
 * States a response can report; Success is 0, the default.
 */
namespace Welvivel.Browser.Classes {
    enum ResponseStatus {
        Success = 0,
        Failed = 1,
        InProgress = 2
    }
}
