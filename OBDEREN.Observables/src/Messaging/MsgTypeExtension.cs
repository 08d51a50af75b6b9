/*
 * Treats only Error and Failure as failure or error message types.
 */
namespace OBDEREN.Observables.Messaging {
    public static class MsgTypeExtension {
        public static bool IsFailureOrError(this MsgType msg) => msg == MsgType.Error || msg == MsgType.Failure;
    }
}
