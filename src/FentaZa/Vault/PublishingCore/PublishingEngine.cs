namespace FentaZa.Vault.PublishingCore;

/// <summary>Publishing always runs through the shared external iLogic rules.</summary>
public enum PublishingEngine
{
    ILogic,
}
