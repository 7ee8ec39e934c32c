// Stand-in for RAGE Plugin Hook's world: Vector3, Model, Entity, Ped, Vehicle and World. The world
// holds only what the host stand-in puts in it: the player and the peds and vehicles placed in front.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Rage
{
    /// <summary>
    /// Entity.Delete is internal and only sets a flag, unlike RAGE Plugin Hook's public Delete,
    /// which removes the entity from the game. The object stays in World's list, and Exists and
    /// World's getters skip it.
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", X, Y, Z);
        }
    }

    public struct Model
    {
        public Model(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class Entity
    {
        private static int _lastHandle = 0x100;
        private bool _deleted;

        protected Entity(string model, Vector3 position, float heading)
        {
            Handle = (uint)Interlocked.Increment(ref _lastHandle);
            Model = new Model(model);
            Position = position;
            Heading = heading;
        }

        public uint Handle { get; private set; }
        public Model Model { get; private set; }
        public Vector3 Position { get; set; }
        public float Heading { get; set; }

        public bool Exists()
        {
            return !_deleted;
        }

        internal void Delete()
        {
            _deleted = true;
        }

        public override string ToString()
        {
            return GetType().Name + "#" + Handle;
        }
    }

    public sealed class Ped : Entity
    {
        /// <summary>
        /// In RAGE Plugin Hook, constructing a Ped spawns it. Here the constructor only builds the
        /// object, and it joins the world only through World.Add.
        /// </summary>
        internal Ped(string model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public bool IsDead { get; internal set; }
        public Vehicle CurrentVehicle { get; internal set; }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(string model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public Ped Driver { get; internal set; }
        public float Speed { get; internal set; }
        public string LicensePlate { get; internal set; }
    }

    public static class World
    {
        private static readonly List<Entity> _entities = new List<Entity>();

        public static Ped[] GetAllPeds()
        {
            lock (_entities) return _entities.OfType<Ped>().Where(e => e.Exists()).ToArray();
        }

        public static Vehicle[] GetAllVehicles()
        {
            lock (_entities) return _entities.OfType<Vehicle>().Where(e => e.Exists()).ToArray();
        }

        internal static T Add<T>(T entity) where T : Entity
        {
            lock (_entities) _entities.Add(entity);
            return entity;
        }
    }
}
