namespace Buddies.Data;

/// <summary>Custody's holder ids (CustodyRow.Holder, CustodyLine.Holder).</summary>
public static class CustodyHolder
{
    public const int Phone = ArchiveStore.HOLDER_PHONE, Home = ArchiveStore.HOLDER_HOME;
}
