namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Names the desired-properties node of the device twin that carries a command, where it differs
    /// from the command's own name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ClientNodeAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientNodeAttribute"/> class.
        /// </summary>
        /// <param name="name">Twin node name</param>
        public ClientNodeAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Twin node name.
        /// </summary>
        public string Name { get; }
    }
}
