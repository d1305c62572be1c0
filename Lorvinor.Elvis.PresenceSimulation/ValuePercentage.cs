/*
 * Holds one observed input value, its weighted percentage and an unsaved counter.
 */
using System.Xml.Serialization;

namespace Lorvinor.Elvis.PresenceSimulation {
  public class ValuePercentage {
    public object Value { get; set; }

    public double Percentage { get; set; }

    [XmlIgnore]
    public int CurrentAccumulator { get; set; }
  }
}
