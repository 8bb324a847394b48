// Stand-ins for the services the module's container needs but these stand-ins do not exercise: their contracts are empty.
using NanoDropOne.Clients.Core.Interfaces.Security;
using Pegasus.Client.Core.Infrastructure.Services;
using Pegasus.Client.Core.Messaging;

namespace Pegasus.StandIns
{
    // Stand-in for the signature engine (electronic signatures of experiments).
    public class SignatureEngineStandIn : ISignatureEngineClient
    {
    }

    // Stand-in for the instrument configuration service.
    public class InstrumentConfigStandIn : IInstrumentConfigClient
    {
    }

    // Stand-in for the NanoDrop One security service (user accounts and permissions).
    public class SecurityServiceStandIn : ISecurityService
    {
    }

    // Stand-in for the file dialog service (open and save dialogs).
    public class FileDialogServiceStandIn : IFileDialogService
    {
    }
}
