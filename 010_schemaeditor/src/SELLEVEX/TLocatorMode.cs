/*
 * Gives three locator modes fixed codes: lmHubServer 0, lmHub 1, lmClient 2.
 */
namespace SELLEVEX {
  public enum TLocatorMode: int {
    lmHubServer = 0,
    lmHub = 1,
    lmClient = 2,
  }
}
