namespace e2k7
{
    /// <summary>
    /// The bits of an Exchange server's msExchCurrentServerRoles directory attribute.
    /// </summary>
    public enum ServerRole
    {
        Mailbox = 2,
        ClientAccess = 4,
        UnifiedMessaging = 16,
        HubTransport = 32,
        Edge = 64
    }
}
