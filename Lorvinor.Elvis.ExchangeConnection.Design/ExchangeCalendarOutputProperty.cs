namespace Lorvinor.Elvis.ExchangeConnection
{
  /// <summary>
  /// One output condition of an ExchangeCalendar: the plain declaration that the designer metadata
  /// of this assembly describes. Nothing here calls an Exchange server.
  /// </summary>
  public class ExchangeCalendarOutputProperty
  {
    public string CategoriesContain { get; set; }

    public string SubjectContains { get; set; }
  }
}
