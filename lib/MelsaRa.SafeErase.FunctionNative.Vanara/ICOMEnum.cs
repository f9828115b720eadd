namespace MelsaRa.SafeErase.FunctionNative.Vanara;

/// <summary>
/// The shape every COM IEnumXxx interface shares (Next, Skip, Reset), for managed code that walks
/// any of them alike. A managed interface only: generic interfaces have no COM identity.
/// </summary>
public interface ICOMEnum<TItem>
{
    uint Next(uint celt, TItem[] rgelt, out uint pceltFetched);

    uint Skip(uint celt);

    void Reset();
}
