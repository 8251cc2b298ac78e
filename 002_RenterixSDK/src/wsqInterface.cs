/// <summary>
/// FingerImage calls EncodeWSQ and DecodeWSQ on this type.
/// </summary>
public class wsqInterface
{
}
