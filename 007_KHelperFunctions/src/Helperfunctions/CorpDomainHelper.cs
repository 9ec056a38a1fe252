/*
 * Pairs a domain name with a flag saying whether it is split.
 */
using Newtonsoft.Json;

namespace KHelperFunctions
{
  public class CorpDomain
  {
    public string domain { get; set; }
    public bool isDomainSplit { get; set; }
  }
}
