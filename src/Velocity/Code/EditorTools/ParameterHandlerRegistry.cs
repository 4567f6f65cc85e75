using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Velocity.Code.EditorTools
{
    /// <summary>
    /// Registry for managing different parameter handlers
    /// </summary>
    public static class ParameterHandlerRegistry
    {
        private static List<IParameterHandler> handlers = new List<IParameterHandler>();
        private static bool initialized = false;

        /// <summary>
        /// Initialize the registry with default handlers
        /// </summary>
        public static void Initialize()
        {
            // Initialization runs once; after that the list only grows through RegisterHandler.
            if (initialized) return;

            handlers.Clear();

            // Add our handlers in priority order (most specific first)
            handlers.Add(new HDRPVolumeParameterHandler());
            handlers.Add(new VFXParameterHandler());
            // The default handler is the last built-in entry, so it is tried after the volume and
            // VFX handlers.
            handlers.Add(new DefaultParameterHandler());

            initialized = true;
        }

        /// <summary>
        /// Get the appropriate handler for a component
        /// </summary>
        /// <param name="component">The component to handle</param>
        /// <returns>The parameter handler, or null if none found</returns>
        public static IParameterHandler GetHandler(Component component)
        {
            Initialize();

            // Returns null when no handler accepts the component.
            return handlers.FirstOrDefault(h => h.CanHandle(component));
        }

        /// <summary>
        /// Get all handlers
        /// </summary>
        public static IEnumerable<IParameterHandler> GetAllHandlers()
        {
            Initialize();
            return handlers;
        }

        /// <summary>
        /// Register a custom handler
        /// </summary>
        /// <param name="handler">The handler to register</param>
        public static void RegisterHandler(IParameterHandler handler)
        {
            Initialize();
            if (!handlers.Contains(handler))
            {
                // Custom handlers go before the built-ins, so one is chosen for every component it
                // claims, ahead of the default handler that claims nearly all of them.
                handlers.Insert(0, handler);
            }
        }
    }
}
