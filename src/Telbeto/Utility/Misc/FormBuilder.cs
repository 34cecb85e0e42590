/*
 * Builds an HTML page whose form submits itself on load, posting hidden inputs to the action URL
 * with the given method. AddInputFromModel can be called several times before Build, and each call
 * appends its inputs in the dictionary's order.
 */
using System.Net;
using System.Text;

namespace Telbeto.Utility.Misc
{
    public class FormBuilder
    {
        readonly StringBuilder _inputs = new StringBuilder();
        readonly string _actionUrl;
        readonly string _method;

        public FormBuilder(string actionUrl, string method)
        {
            _actionUrl = actionUrl;
            _method = method;
        }

        public FormBuilder AddInputFromModel(Dictionary<string, object> model)
        {
            // HtmlEncode turns a null value into null, which interpolates as an empty value
            // attribute; a key repeated across calls gives duplicate inputs.
            foreach (var field in model)
                _inputs.Append($"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(field.Key)}\" value=\"{WebUtility.HtmlEncode(field.Value?.ToString())}\" />");

            return this;
        }

        public string Build()
        {
            return $"<html><body onload=\"document.forms[0].submit()\"><form action=\"{WebUtility.HtmlEncode(_actionUrl)}\" method=\"{_method}\">{_inputs}</form></body></html>";
        }
    }
}
