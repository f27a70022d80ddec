/*
 * How serious a map-check finding is; the checker sorts by this order, errors first.
 */
namespace SelmeRex.Editing;

public enum IssueSeverity { Error, Warning, Info }
