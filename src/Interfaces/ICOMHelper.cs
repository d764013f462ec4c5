using System;

namespace CommunicationServer.Protocols.Interfaces
{
  /// <summary>
  /// A loaded library file that may register itself as a COM server.
  /// </summary>
  public interface ICOMHelper : IDisposable
  {
    void Close();

    void SelfRegister();

    void SelfUnregister();

    bool ShouldSelfRegister();
  }
}
