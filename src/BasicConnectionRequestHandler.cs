/*
 * Writes and checks a connection message made of the secret, user id, user name and owner flag, in
 * that order.
 */
using LiteNetLib.Utils;

internal class BasicConnectionRequestHandler : IConnectionRequestHandler
{
    public string secret { get; set; }

    public void GetConnectionMessage(NetDataWriter writer, string userId, string userName, bool isConnectionOwner)
    {
        writer.Put(secret);
        writer.Put(userId);
        writer.Put(userName);
        writer.Put(isConnectionOwner);
    }

    public bool ValidateConnectionMessage(NetDataReader reader, out string userId, out string userName, out bool isConnectionOwner)
    {
        userId = null;
        userName = null;
        isConnectionOwner = false;

        // Each TryGet ends the chain with false on a short message, and the secret is compared
        // last, so after a failure the outs may still hold fields already read.
        return reader.TryGetString(out string passedInSecret) &&
               reader.TryGetString(out userId) &&
               reader.TryGetString(out userName) &&
               reader.TryGetBool(out isConnectionOwner) &&
               passedInSecret == secret;
    }
}
