/*
 * Backs a custom-class value with a proxy created lazily on the first Read and reused by every
 * later Read. The config store argument is ignored.
 */
using System;

namespace QuareFen.Configuration.Core
{
    /// Node represents value of custom class
    internal sealed class ObjectTreeNode : TreeNode, IInitializable
    {
        private readonly IProxyGenerator proxyGenerator;
        private readonly IProxyRepository proxyRepository;

        public bool IsInitialized { get; private set; }

        public override SchemaPropertyType Type => SchemaPropertyType.Object;

        public ObjectTreeNode(string name, TreeNode parent, Type interfaceType, IProxyGenerator proxyGenerator, 
            IProxyRepository proxyRepository) 
            : base(name, parent, interfaceType)
        {
            this.proxyGenerator = proxyGenerator;
            this.proxyRepository = proxyRepository;
        }

        /// <summary>
        /// The repository is passed to the generator along with this node, which becomes the
        /// proxy's backing node.
        /// </summary>
        public void Initialize()
        {
            Instance = proxyGenerator.CreateProxy(this, proxyRepository);
            IsInitialized = true;
        }

        public override object Read(IConfigStore configStore)
        {
            if (!IsInitialized) Initialize();
            return Instance;
        }
    }
}
