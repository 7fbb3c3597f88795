/*
 * Keeps shared static lists of dynamic and static colliders and tests them by bounding box. Solve
 * is the per-frame pass: it tests each dynamic collider against every later dynamic one and then
 * against every static one, calling handlers on each hit. Handlers may unregister colliders during
 * the pass, so the loops re-check list counts after each test. DetectAICollision and
 * EnumCollisions query the same lists without calling any handler.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using welmeLor;

namespace sydedor.geoGineLE
{
	public class Collisions {
		/// <summary>
		/// Bounds drives every overlap test. IsCollisionVisible only decides whether Solve lets a
		/// dynamic collider start pairs.
		/// </summary>
		public interface ICollider
		{
			BoundingBox Bounds { get; }
			bool IsCollision(ICollider second);
			bool IsCollisionVisible();
			void HandleCollision(ICollider second);
		}

		public struct TestCollider : ICollider
		{
			private BoundingBox bounds;

			public BoundingBox Bounds
			{
				get { return bounds; }
			}

			public TestCollider(BoundingBox bounds)
			{
				this.bounds = bounds;
			}

			public bool IsCollision(ICollider second)
			{
				return Bounds.Intersects(second.Bounds);
			}

			public bool IsCollisionVisible()
			{
				return true;
			}

			public void HandleCollision(ICollider second)
			{

			}

			/// <summary>
			/// Orders by the smallest X of the two boxes and returns -1, 1, or 0 on a tie. An
			/// argument that is not an ICollider makes the cast throw.
			/// </summary>
			public int CompareTo(object collider2)
			{
				ICollider other = (ICollider)collider2;
				if (bounds.Min.X < other.Bounds.Min.X)
				{
					return -1;
				}
				else if (bounds.Min.X > other.Bounds.Min.X)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}

		}

		#region Fields
		public static List<ICollider> Colliders = new List<ICollider>();
		public static List<ICollider> StaticColliders = new List<ICollider>();
		#endregion

		/// <summary>
		/// Empties only the dynamic list, so static colliders stay registered.
		/// </summary>
		public static void Init()
		{
			Colliders.Clear();
		}

		public static void Register(ICollider collider)
		{
			Colliders.Add(collider);
		}

		public static void RegisterStatic(ICollider collider)
		{
			StaticColliders.Add(collider);
		}

		public static void Unregister(ICollider collider)
		{
			try
			{
				Colliders.Remove(collider);
			}
			catch (System.Exception) { }
		}

		public static void UnregisterStatic(ICollider collider)
		{
			try
			{
				StaticColliders.Remove(collider);
			}
			catch (System.Exception) { }
		}

		public static void Solve()
		{
			Profiler.Begin("CollisionsSolve");

			// colliders possible collisions always involves an collider register at dynamic collider list so to avoid duplication
			// only dynamic ones are checked for the types of static colliders at the list
			for (int iColliderBegin = 0; iColliderBegin < Colliders.Count; iColliderBegin++)
			{
				ICollider testColliderBegin = Colliders[iColliderBegin];
				// Set when a handler has taken the current collider out of the dynamic list. It
				// stops both inner loops and makes the outer index step back.
				bool isBeginRemoved = false;
				// An invisible collider starts no pairs, but it can still be hit as the partner of
				// an earlier collider.
				if (testColliderBegin.IsCollisionVisible())
				{
					// Starting at the next index visits each dynamic pair once. The index stays
					// only when a handler shortened the list, so after a removal the same slot is
					// read again, now holding the following collider. A collider that removed
					// itself tests nothing more, and the one that moved into its slot is next.
					for (int iCollider = iColliderBegin + 1; iCollider < Colliders.Count; )
					{
						ICollider testCollider = Colliders[iCollider];

						// check if something changed while carrying out handling of previous collision over testColliderBegin
						int collidersCountOld = Colliders.Count;

						if (testColliderBegin != testCollider && testColliderBegin.IsCollision(testCollider))
						{
							testColliderBegin.HandleCollision(testCollider);

							// The partner answers only when exactly one side is an
							// EntityComponent. For two entities or two non-entities, only
							// testColliderBegin's handler runs.
							if (((testColliderBegin is EntityComponent) ^ (testCollider is EntityComponent)))
							{
								testCollider.HandleCollision(testColliderBegin);
							}
							isBeginRemoved = !Colliders.Contains(testColliderBegin);
						}

						if (isBeginRemoved)
						{
							break;
						}
						if (collidersCountOld <= Colliders.Count)
						{
							iCollider++;
						}
					}

					// Static colliders are scanned from index 0 because no pair is ever started
					// from the static side. The index advances only if the static list did not
					// shrink.
					for (int iStaticCollider = 0; iStaticCollider < StaticColliders.Count && !isBeginRemoved; )
					{
						ICollider testCollider = StaticColliders[iStaticCollider];

						// check if something changed while carrying out handling of previous collision over testColliderBegin
						int collidersCountOld = StaticColliders.Count;

						if (testColliderBegin != testCollider && testColliderBegin.IsCollision(testCollider))
						{
							testColliderBegin.HandleCollision(testCollider);

							if ((testColliderBegin is EntityComponent) ^ (testCollider is EntityComponent))
							{
								testCollider.HandleCollision(testColliderBegin);
							}
							isBeginRemoved = !Colliders.Contains(testColliderBegin);
						}

						if (collidersCountOld <= StaticColliders.Count)
						{
							iStaticCollider++;
						}
					}
				}

				// Cancels the loop increment, so the same slot, which now holds the next collider,
				// is read again.
				if (isBeginRemoved)
				{
					iColliderBegin--;
				}
			}

			Profiler.End();
		}

		/// <summary>
		/// Returns the first overlapping collider, checking the dynamic list before the static one
		/// and skipping except, collider itself and any BonusComponent. Returns null if nothing
		/// overlaps. Profiler.End runs before each return to close the Begin.
		/// </summary>
		public static ICollider DetectAICollision(ICollider collider, ICollider except)
		{
			Profiler.Begin("DetectCollision");

			ICollider ret = collider;

			for (int iCollider = 0; iCollider < Colliders.Count; iCollider++)
			{
				ICollider testCollider = Colliders[iCollider];
				bool isBonusTestCollider = testCollider is BonusComponent;
				if (except != testCollider && ret != testCollider && !isBonusTestCollider && ret.IsCollision(testCollider))
				{
					Profiler.End();
					return testCollider;
				}
			}

			for (int iStaticCollider = 0; iStaticCollider < StaticColliders.Count; iStaticCollider++)
			{
				ICollider staticCollider = StaticColliders[iStaticCollider];
				bool isBonusStaticCollider = staticCollider is BonusComponent;
				if (except != staticCollider && ret != staticCollider && !isBonusStaticCollider && ret.IsCollision(staticCollider))
				{
					Profiler.End();
					return staticCollider;
				}
			}

			Profiler.End();
			return null;
		}

		/// <summary>
		/// Collects every overlap using the same filters and also skips ShotComponent. Dynamic hits
		/// come first, and the list is empty, not null, when nothing overlaps.
		/// </summary>
		public static List<ICollider> EnumCollisions(ICollider collider, ICollider except)
		{
			Profiler.Begin("EnumCollisions");

			List<ICollider> ret = new List<ICollider>();
			ICollider retCollider = collider;

			for (int iCollider = 0; iCollider < Colliders.Count; iCollider++)
			{
				ICollider testCollider = Colliders[iCollider];
				if ((except != testCollider) && (retCollider != testCollider) && 
					!(testCollider is BonusComponent) && !(testCollider is ShotComponent) && retCollider.IsCollision(testCollider))
				{
					ret.Add(testCollider);
				}
			}

			for (int iStaticCollider = 0; iStaticCollider < StaticColliders.Count; iStaticCollider++)
			{
				ICollider staticCollider = StaticColliders[iStaticCollider];
				if ((except != staticCollider) && (retCollider != staticCollider) && 
					!(staticCollider is BonusComponent) && !(staticCollider is ShotComponent) && retCollider.IsCollision(staticCollider))
				{
					ret.Add(staticCollider);
				}
			}

			Profiler.End();
			return ret;
		}
	}
}
