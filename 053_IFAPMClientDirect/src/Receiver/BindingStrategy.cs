namespace IF.APM.Client.Direct.Receiver
{
    /// <summary>
    /// Represents a RabbitMQ topic binding strategy.
    /// </summary>
    /// <remarks>
    /// Specifically, this provides a way to control how many routing key components the binding will be greedy in
    /// matching.
    /// 
    /// See the RabbitMQ documentation, <a href="https://www.rabbitmq.com/tutorials/tutorial-five-dotnet.html">Topics</a>,
    /// for details of binding to a topic exchange.
    /// </remarks>
    public struct BindingStrategy
    {
        /// <summary>
        /// The trailing match portion of the routing key to bind with.
        /// </summary>
        /// <remarks>
        /// The stem matches the supplied in the call to <see cref="IDiagnosticReceiver.AddQueueAsync{T}(QueueBindingConfig, BindingStrategy)"/>,
        /// or generated from the type in the call to <see cref="IDiagnosticReceiver.AddQueueAsync{T}(string, BindingStrategy)"/> or
        /// <see cref="IDiagnosticReceiver.AddQueueAsync{T}(BindingStrategy)"/>, plus the value of this property.
        ///
        /// As an example, calling <c>AddQueueAsync&lt;MyModel&gt;(BindingStrategy.One)</c> would result in a binding to a
        /// routing key like <c>modelPrefix.MyModel.*</c>.
        /// 
        /// Setting this property to a string that does not start with the routing key delimiter will result in undefined
        /// behavior.
        /// </remarks>
        public string AdditionalRoutingKeyComponents { get; }

        /// <summary>
        /// Exact uses the parameterless constructor, so its AdditionalRoutingKeyComponents is null
        /// rather than an empty string.
        /// </summary>
        private BindingStrategy(string additionalRoutingKeyComponents)
        {
            // The value is stored as given with no validation, so Custom accepts any text,
            // including one without a leading delimiter or with wildcards in the middle.
            AdditionalRoutingKeyComponents = additionalRoutingKeyComponents;
        }

        /// <summary>
        /// Provides a way to specify a custom topic binding strategy.
        /// </summary>
        /// <remarks>
        /// This consumes the rest of the generated routing key for the entire query, including those provided by
        /// other components (like APMv2). 
        /// </remarks>
        /// <param name="match">A block of text to bind the topic exchange to in complex routing configurations.</param>
        /// <returns>A custom binding strategy, built from the provided <paramref name="match"/>.</returns>
        public static BindingStrategy Custom(string match) => new BindingStrategy(match);

        /// <summary>
        /// A binding strategy that matches exactly the query.
        /// </summary>
        /// <remarks>
        /// This does not actually add any wildcards to the routing key for a query, and matches the rest of the routing
        /// key exactly. That means that queries like the following:
        ///
        /// <c>AddQueueAsync&lt;Model&gt;(BindingStrategy.Exact)</c>
        ///
        /// Would only match messages sent to <c>sampleModelPrefix.Model</c> exactly. It will not get messages sent to
        /// <c>sampleModelPrefix.Model.MoreStuff</c>. In most cases, use either <see cref="ZeroOrMore"/>, or
        /// <see cref="One"/>.
        /// </remarks>
        public static readonly BindingStrategy Exact = new BindingStrategy();

        /// <summary>
        /// A binding strategy that matches exactly one more routing key component.
        /// </summary>
        /// <remarks>
        /// This is the most common exact match situation for RabbitMQ routing key, and generates a routing key match
        /// that appends <c>.*</c> to the end of the routing key in the query, meaning that it will match exactly one
        /// more routing key component.
        ///
        /// Specifically, this means that:
        ///
        /// <c>AddQueueAsync&lt;Model&gt;(BindingStrategy.One)</c>
        ///
        /// Will match <c>sampleModelPrefix.Model.Whatever</c> exactly, but not <c>sampleModelPrefix.Model.Whatever.What</c>.
        /// This is the most common case.
        /// </remarks>
        public static readonly BindingStrategy One = new BindingStrategy(".*");

        /// <summary>
        /// A binding strategy that matches zero or more additional routing key components.
        /// </summary>
        /// <remarks>
        /// Specifically, this means that:
        ///
        /// <c>AddQueueAsync&lt;Model&gt;(BindingStrategy.ZeroOrMore)</c>
        ///
        /// Will match <c>sampleModelPrefix.Model.Whatever</c> exactly, as well as
        /// <c>sampleModelPrefix.Model.Whatever.What.Ever.You.Like.Really</c>. This is the most greedy match possible.
        /// </remarks>
        public static readonly BindingStrategy ZeroOrMore = new BindingStrategy(".#");
    }
}
