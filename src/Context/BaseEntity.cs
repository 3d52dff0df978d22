/*
 * Base class that gives entities an integer Id, which both Newtonsoft.Json and System.Text.Json
 * serialize as a required "id" property.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace DalroTia.Resources.Context;

public class BaseEntity
{
    /// <summary>
    /// 自增ID
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore, Required = Required.Always, Order = 100)]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    [System.Text.Json.Serialization.JsonRequired()]
    public int Id { get; set; }
}
