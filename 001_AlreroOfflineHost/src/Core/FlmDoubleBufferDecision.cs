/*
 * Holds whether FLM double buffering is enabled, with its rule and reason.
 */
namespace Alrero.Offline.Host.Core;

public sealed record FlmDoubleBufferDecision(bool Enabled, string Rule, string Reason);
