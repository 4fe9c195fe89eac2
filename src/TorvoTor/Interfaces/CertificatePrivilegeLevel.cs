namespace TorvoTor.Interfaces;

/// <summary>The distributor certificate's privilege level.</summary>
public enum CertificatePrivilegeLevel { Public, Partner }
