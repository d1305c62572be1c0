using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.ExchangeConnection
{
  /// <summary>
  /// Configuration of the Exchange messaging driver: the plain declaration that the designer
  /// metadata of this assembly describes. Nothing here calls an Exchange server.
  /// </summary>
  public class ExchangeMessagingDriverConfiguration : ProcessDriverConfiguration
  {
    public string ServerUrl { get; set; }

    public string ExchangeVersion { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string Domain { get; set; }

    public string Subject { get; set; }

    public string Attachment { get; set; }
  }
}
