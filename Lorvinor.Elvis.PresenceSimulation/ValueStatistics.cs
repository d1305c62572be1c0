/*
 * Collects the per-value statistics for one input name, in a list created once with the object.
 */
using System.Collections.Generic;

namespace Lorvinor.Elvis.PresenceSimulation {
  public class ValueStatistics {
    public string InputName { get; set; }

    public List<ValuePercentage> Values {
      get {
        return _values;
      }
    }

    private readonly List<ValuePercentage> _values = new List<ValuePercentage>();
  }
}
