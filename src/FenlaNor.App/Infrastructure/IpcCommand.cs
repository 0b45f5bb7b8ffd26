/*
 * Request kinds a second launch forwards; in IpcMessage, Mount pairs with a path and Show with
 * none.
 */
namespace FenlaNor.App.Infrastructure;

public enum IpcCommand
{
    Show,
    Mount
}
