/*
 * Call progress, from none through queued and ringing to talking.
 */
namespace Sideload.Api;

public enum CallState { None, Queued, Ringing, Talking }
