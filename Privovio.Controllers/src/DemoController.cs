/*
 * Minimal sample controller. The parameterless Get resolves the first loaded plugin type from the
 * Unity container, discards the instance and returns two fixed strings. Get(id) returns a fixed
 * greeting, and Post, Put and Delete do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Privovio.CommonLib;
using Unity;

namespace Privovio.Controllers
{
    public class DemoController : ApiController
    {
        // GET api/<controller>
        public IEnumerable<string> Get()
        {
            // Resolve plugin from Unity Container
            Type pluginType = PluginAccessFactory.PluginsOnWork.First().Value;
            // First throws when PluginsOnWork is empty, so this Get then fails instead of
            // returning the strings.
            ContainerFactory.DIContainer.Resolve(pluginType);

            return new string[] { "Privovio Page", "Wita !" };
        }

        // GET api/<controller>/5
        public string Get(int id)
        {
            return "Hello, World!";
        }

        // POST api/<controller>
        public void Post([FromBody]string value)
        {
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value)
        {
        }

        // DELETE api/<controller>/5
        public void Delete(int id)
        {
        }
    }
}
