namespace DORTEVO.Core.Storage;

/// <summary>OS-level wrap/unwrap for the stored secrets.</summary>
public interface ISecretProtector
{
    /// <summary>Seals <paramref name="plain"/>.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Recovers a <see cref="Protect"/>ed blob.</summary>
    byte[] Unprotect(byte[] sealedData);
}
