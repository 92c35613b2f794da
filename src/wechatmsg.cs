/*
 * Plain data shapes for a template message: TemplateData holds the recipient, template ID, colour,
 * link and free-form data and miniprogram objects, and TemplateItem holds one value with an
 * optional colour.
 */
using System;

public class TemplateData
{
    public string touser { set; get; }
    public string template_id { get; set; }
    public string topcolor { get; set; }
    public string url { get; set; }
    public Object data { get; set; }
    public Object miniprogram { get; set; }
}

public class TemplateItem
{
    public string value { set; get; }
    public string color { set; get; }
    public TemplateItem(string _value)
    {
        this.value = _value;
    }
    public TemplateItem(string _value,string _color)
    {
        this.value = _value;
        this.color = _color;
    }
}
