/*
 * Lets crafting draw items from chests that another client holds open, by routing removals through
 * the chest-sharing plugin under MultiUserChestCompat.PluginGuid, which is reached only by
 * reflection. Prepare works out which demanded items must come from such remote chests and
 * requests them into per-chest reserve inventories. Plugin.Update then drives
 * MultiUserChestCompat.Update, which waits for those requests, runs the caller's Ready callback
 * with the reserves standing in for the chests, and queues leftovers to be sent back. At most one
 * pending and one active action exist at a time, held in static fields. Plugin keeps its Update
 * enabled only while some part reports work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace SeldeNo;

/// <summary>
/// Every member is static, so at most one routed action is in progress for the whole process; Reset
/// returns it to an undetected state.
/// </summary>
internal static class MultiUserChestCompat
{
	internal const string PluginGuid = "com.maxsch.valheim.MultiUserChest";

	/// <summary>
	/// Set before the lookup is attempted, so a failed or missing plugin is probed only once until
	/// Reset clears it.
	/// </summary>
	private static bool _initialized;

	private static bool _available;

	private static MethodInfo _removeItemFromChest;

	private static MethodInfo _addItemToChest;

	private static MethodInfo _getPackageGeneric;

	private static Type _iPackageType;

	/// <summary>
	/// Refund jobs outlive the action that created them and are not cleared by Reset; UpdateRefunds
	/// works through them until each reserve is empty.
	/// </summary>
	private static readonly List<RefundJob> Refunds = new List<RefundJob>();

	/// <summary>
	/// The action whose requests are still in flight or whose callbacks are not yet attached;
	/// Prepare hands back this same object while it is set.
	/// </summary>
	private static PendingAction _pending;

	/// <summary>
	/// Set only while Ready runs, so GetEffectiveInventory and FindReservedItem can substitute the
	/// reserves.
	/// </summary>
	private static PendingAction _active;

	/// <summary>
	/// Built once from _getPackageGeneric on first use in RequestExists and dropped by Reset.
	/// </summary>
	private static MethodInfo _getPackageClosed;

	internal static bool Executing
	{
		get
		{
			return _active != null;
		}
	}

	internal static bool Busy
	{
		get
		{
			return _pending != null;
		}
	}

	internal static bool Active
	{
		get
		{
			EnsureInitialized();
			return _available;
		}
	}

	/// <summary>
	/// Read by Plugin.Busy, so Plugin.Update keeps running while an action waits or any refund job
	/// remains.
	/// </summary>
	internal static bool NeedsUpdate
	{
		get
		{
			return _pending != null || (Active && Refunds.Count > 0);
		}
	}

	/// <summary>
	/// Finds the plugin's methods by name and parameter count: RemoveItemFromChest with 7
	/// parameters, AddItemToChest with 6 and a one-parameter generic GetPackage. _available becomes
	/// true only if all three and the package interface type were found, so one renamed member
	/// disables the whole bridge instead of failing later.
	/// </summary>
	private static void EnsureInitialized()
	{
		if (_initialized)
		{
			return;
		}
		_initialized = true;
		if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
		{
			return;
		}
		try
		{
			Assembly assembly = Chainloader.PluginInfos[PluginGuid].Instance.GetType().Assembly;
			Type containerHandler = assembly.GetType("MultiUserChest.ContainerHandler");
			Type packageHandler = assembly.GetType("MultiUserChest.PackageHandler");
			_iPackageType = assembly.GetType("MultiUserChest.IPackage");
			if (containerHandler != null)
			{
				foreach (MethodInfo method in containerHandler.GetMethods(BindingFlags.Static | BindingFlags.Public))
				{
					if (method.Name == "RemoveItemFromChest" && method.GetParameters().Length == 7)
					{
						_removeItemFromChest = method;
					}
					if (method.Name == "AddItemToChest" && method.GetParameters().Length == 6)
					{
						_addItemToChest = method;
					}
				}
			}
			if (packageHandler != null)
			{
				foreach (MethodInfo method in packageHandler.GetMethods(BindingFlags.Static | BindingFlags.Public))
				{
					if (method.Name == "GetPackage" && method.IsGenericMethodDefinition && method.GetParameters().Length == 1)
					{
						_getPackageGeneric = method;
						break;
					}
				}
			}
			_available = _removeItemFromChest != null && _addItemToChest != null && _getPackageGeneric != null && _iPackageType != null;
			if (_available && Plugin.Log != null)
			{
				Plugin.Log.LogInfo("MultiUserChest compatibility enabled.");
			}
		}
		catch (Exception ex)
		{
			_available = false;
			if (Plugin.Log != null)
			{
				Plugin.Log.LogWarning("Could not initialize MultiUserChest compatibility: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// True only for a chest whose network view has an owner other than this client and which is in
	/// use, either as seen locally or through the ZDO in-use flag equal to 1. Any such chest is
	/// counted as concurrent and its items are requested instead of taken directly.
	/// </summary>
	internal static bool IsConcurrentRemote(Container container)
	{
		if (!Active || container == null)
		{
			return false;
		}
		ZNetView netView = ContainerRegistry.GetNetView(container);
		if (netView == null || !netView.IsValid() || !netView.HasOwner() || netView.IsOwner())
		{
			return false;
		}
		ZDO zdo = netView.GetZDO();
		return container.IsInUse() || (zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1);
	}

	/// <summary>
	/// While an action runs, a concurrent chest is represented by its reserve, and a concurrent
	/// chest that got no reserve returns null so its live items are not used. Outside an action, or
	/// for other chests, the live inventory is returned.
	/// </summary>
	internal static Inventory GetEffectiveInventory(Container container)
	{
		if (container == null)
		{
			return null;
		}
		if (_active != null)
		{
			if (_active.Reserves.TryGetValue(container, out var reserve))
			{
				return reserve;
			}
			if (_active.Concurrent.Contains(container))
			{
				return null;
			}
		}
		return container.GetInventory();
	}

	internal static void Update()
	{
		UpdatePending();
		UpdateRefunds();
	}

	/// <summary>
	/// Handles one step per frame. A blocked action fails once callbacks exist. While any request
	/// id is still known to the plugin it waits. Once nothing is outstanding and callbacks are
	/// attached, demands are re-counted and StillValid is asked before Ready runs.
	/// </summary>
	private static void UpdatePending()
	{
		PendingAction pending = _pending;
		if (pending == null)
		{
			return;
		}
		if (pending.Blocked)
		{
			// Fails only after the caller has attached callbacks, so Failed is not lost.
			if (pending.Ready != null || pending.Failed != null)
			{
				_pending = null;
				FailPending(pending);
			}
			return;
		}
		bool waiting = false;
		for (int i = 0; i < pending.RequestIds.Count; i++)
		{
			if (RequestExists(pending.RequestIds[i]))
			{
				waiting = true;
				break;
			}
		}
		if (waiting)
		{
			// Requests are given 8 seconds of real time; after that the action fails and whatever
			// arrived, or arrives later, is refunded.
			if (Time.realtimeSinceStartup - pending.Started < 8f)
			{
				return;
			}
			_pending = null;
			FailPending(pending);
			return;
		}
		// Requests are done but the caller has not called Attach yet; keep the action pending.
		if (pending.Ready == null && pending.Failed == null)
		{
			return;
		}
		if (!CanSatisfy(pending) || (pending.StillValid != null && !pending.StillValid()))
		{
			_pending = null;
			FailPending(pending);
			return;
		}
		// Cleared before Ready runs; Prepare still returns null during Ready because Executing is
		// true, so Ready cannot start a nested action.
		_pending = null;
		_active = pending;
		try
		{
			if (pending.Ready != null)
			{
				pending.Ready();
			}
		}
		catch (Exception ex)
		{
			if (Plugin.Log != null)
			{
				Plugin.Log.LogWarning("MultiUserChest routed action failed: " + ex.Message);
			}
			if (pending.Failed != null)
			{
				pending.Failed();
			}
		}
		finally
		{
			// Runs on success and on failure, so whatever Ready did not use goes back to its
			// chest.
			_active = null;
			RefundLeftovers(pending);
		}
	}

	/// <summary>
	/// Leftovers are queued before Failed runs, and an exception thrown by Failed is discarded so
	/// the refund still stands.
	/// </summary>
	private static void FailPending(PendingAction pending)
	{
		RefundLeftovers(pending);
		if (pending != null && pending.Failed != null)
		{
			try
			{
				pending.Failed();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Callbacks can be attached only once. A later Attach on the same action, for example by a
	/// caller that got the existing _pending back from Prepare, is ignored.
	/// </summary>
	internal static void Attach(PendingAction pending, Func<bool> stillValid, Action ready, Action failed)
	{
		if (pending != null && pending.Ready == null && pending.Failed == null)
		{
			pending.StillValid = stillValid;
			pending.Ready = ready;
			pending.Failed = failed;
		}
	}

	internal static PendingAction PrepareName(RouteContext context, string name, int amount, int quality, bool matchWorldLevel)
	{
		Demand demand = new Demand
		{
			Name = name,
			Amount = amount,
			Quality = quality,
			MatchWorldLevel = matchWorldLevel
		};
		return Prepare(context, new List<Demand> { demand });
	}

	/// <summary>
	/// Locates the first matching chest that holds this exact item instance and routes only when
	/// that chest is concurrent. The demand is tied to that chest, skips the player's inventory and
	/// requires the same quality and drop prefab, with no world-level check.
	/// </summary>
	internal static PendingAction PrepareExactItem(RouteContext context, ItemData item, int amount)
	{
		if (context == null || item == null || item.m_shared == null || amount <= 0)
		{
			return null;
		}
		List<Container> matching = ContainerRegistry.GetMatching(context);
		Container source = null;
		for (int i = 0; i < matching.Count; i++)
		{
			Inventory inventory = matching[i] != null ? matching[i].GetInventory() : null;
			if (inventory != null && inventory.ContainsItem(item))
			{
				source = matching[i];
				break;
			}
		}
		if (source == null || !IsConcurrentRemote(source))
		{
			return null;
		}
		Demand demand = new Demand
		{
			Name = item.m_shared.m_name,
			Amount = amount,
			Quality = item.m_quality,
			MatchWorldLevel = false,
			PrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null,
			SourceOnly = source,
			IgnorePlayer = true
		};
		return Prepare(context, new List<Demand> { demand });
	}

	/// <summary>
	/// Returns null when nothing needs routing, so the caller proceeds normally. For each demand,
	/// the player's inventory counts first, then non-concurrent chests in match order, and only the
	/// rest is requested from concurrent chests. Example: 10 needed, player has 3, a local chest
	/// has 4, so 3 are requested from a remote chest.
	/// </summary>
	internal static PendingAction Prepare(RouteContext context, List<Demand> demands)
	{
		if (!Active || Executing || context == null || demands == null || demands.Count == 0)
		{
			return null;
		}
		// An action already pending is returned as is, even if the demands differ.
		if (_pending != null)
		{
			return _pending;
		}
		List<Container> matching = ContainerRegistry.GetMatching(context);
		if (matching.Count == 0)
		{
			return null;
		}
		PendingAction pendingAction = new PendingAction
		{
			Context = context,
			Started = Time.realtimeSinceStartup
		};
		for (int i = 0; i < matching.Count; i++)
		{
			Container container = matching[i];
			if (IsConcurrentRemote(container))
			{
				pendingAction.Concurrent.Add(container);
			}
		}
		if (pendingAction.Concurrent.Count == 0)
		{
			return null;
		}
		bool anyRequested = false;
		bool allCovered = true;
		for (int j = 0; j < demands.Count; j++)
		{
			Demand demand = demands[j];
			// Null, unnamed or non-positive demands are skipped and are not kept for CanSatisfy.
			if (demand == null || string.IsNullOrEmpty(demand.Name) || demand.Amount <= 0)
			{
				continue;
			}
			pendingAction.Demands.Add(demand);
			int missing = demand.Amount;
			if (!demand.IgnorePlayer)
			{
				Player localPlayer = Player.m_localPlayer;
				Inventory inventory = localPlayer != null ? localPlayer.GetInventory() : null;
				if (inventory != null)
				{
					missing -= Mathf.Min(missing, Count(inventory, demand));
				}
			}
			if (missing <= 0)
			{
				continue;
			}
			for (int k = 0; k < matching.Count && missing > 0; k++)
			{
				Container container = matching[k];
				if (container == null || (demand.SourceOnly != null && container != demand.SourceOnly))
				{
					continue;
				}
				Inventory inventory = container.GetInventory();
				if (inventory != null)
				{
					// Chests without concurrent use are only counted here; their items are taken
					// later through GetEffectiveInventory.
					if (!pendingAction.Concurrent.Contains(container))
					{
						int available = Count(inventory, demand);
						missing -= Mathf.Min(missing, available);
						continue;
					}
					int requested = RequestFromConcurrent(pendingAction, container, inventory, demand, missing);
					if (requested > 0)
					{
						anyRequested = true;
						missing -= requested;
					}
				}
			}
			if (missing > 0)
			{
				allCovered = false;
			}
		}
		if (!anyRequested)
		{
			return null;
		}
		// Nothing left to wait on and still short, so the action is marked to fail once callbacks
		// are attached.
		if (!allCovered && pendingAction.RequestIds.Count == 0)
		{
			pendingAction.Blocked = true;
		}
		_pending = pendingAction;
		// Re-enables Plugin.Update, which may have switched itself off, so UpdatePending runs.
		Plugin.Wake();
		return pendingAction;
	}

	/// <summary>
	/// Each chest gets one reserve inventory, created on first use and shared by all demands on
	/// that chest. Stacks are taken in BottomLeftFirst order, each capped by what is still needed.
	/// Example: amount 30 with two stacks of 20 requests 20, then 10.
	/// </summary>
	private static int RequestFromConcurrent(PendingAction pending, Container container, Inventory source, Demand demand, int amount)
	{
		if (pending == null || container == null || source == null || demand == null || amount <= 0)
		{
			return 0;
		}
		if (!pending.Reserves.TryGetValue(container, out var reserve))
		{
			reserve = new Inventory("Wire MUC Reservation", null, 20, 20);
			pending.Reserves.Add(container, reserve);
		}
		int requested = 0;
		List<ItemData> items = RefillSelection.BottomLeftFirst(source);
		for (int i = 0; i < items.Count && requested < amount; i++)
		{
			ItemData itemData = items[i];
			if (Matches(itemData, demand))
			{
				int wanted = Mathf.Min(itemData.m_stack, amount - requested);
				int moved = RequestRemove(container, itemData, reserve, wanted, out int requestId);
				if (moved > 0)
				{
					requested += moved;
					if (requestId != 0)
					{
						pending.RequestIds.Add(requestId);
					}
				}
			}
		}
		return requested;
	}

	/// <summary>
	/// Calls the plugin's removal with the reserve as target, a (-1, -1) slot and the local
	/// player's ZDOID. A null result means no request object, so the amount is measured as the
	/// growth of the reserve's count. Otherwise the request id and dragAmount are read, assuming
	/// the full amount if dragAmount is absent. Any exception counts as 0 moved.
	/// </summary>
	private static int RequestRemove(Container container, ItemData item, Inventory reserve, int amount, out int requestId)
	{
		requestId = 0;
		if (!_available || container == null || item == null || reserve == null || amount <= 0)
		{
			return 0;
		}
		Player localPlayer = Player.m_localPlayer;
		if (localPlayer == null)
		{
			return 0;
		}
		int before = reserve.CountItems(item.m_shared.m_name, item.m_quality, false);
		try
		{
			object request = _removeItemFromChest.Invoke(null, new object[] { container, item, reserve, new Vector2i(-1, -1), localPlayer.GetZDOID(), amount, null });
			if (request == null)
			{
				int after = reserve.CountItems(item.m_shared.m_name, item.m_quality, false);
				return Mathf.Max(0, after - before);
			}
			Type type = request.GetType();
			PropertyInfo propertyInfo = type.GetProperty("RequestID");
			FieldInfo fieldInfo = type.GetField("dragAmount");
			if (propertyInfo != null)
			{
				requestId = (int)propertyInfo.GetValue(request, null);
			}
			return (fieldInfo != null) ? Mathf.Max(0, (int)fieldInfo.GetValue(request)) : amount;
		}
		catch (Exception ex)
		{
			if (Plugin.Log != null)
			{
				Plugin.Log.LogWarning("MultiUserChest reservation failed: " + ex.Message);
			}
			return 0;
		}
	}

	/// <summary>
	/// Repeats Prepare's counting with concurrent chests replaced by their reserves; a concurrent
	/// chest without a reserve adds nothing. Any demand left short makes the whole action fail.
	/// </summary>
	private static bool CanSatisfy(PendingAction pending)
	{
		if (pending == null || pending.Context == null)
		{
			return false;
		}
		List<Container> matching = ContainerRegistry.GetMatching(pending.Context);
		for (int i = 0; i < pending.Demands.Count; i++)
		{
			Demand demand = pending.Demands[i];
			int missing = demand.Amount;
			if (!demand.IgnorePlayer)
			{
				Player localPlayer = Player.m_localPlayer;
				Inventory inventory = localPlayer != null ? localPlayer.GetInventory() : null;
				if (inventory != null)
				{
					missing -= Mathf.Min(missing, Count(inventory, demand));
				}
			}
			for (int j = 0; j < matching.Count && missing > 0; j++)
			{
				Container container = matching[j];
				if (demand.SourceOnly != null && container != demand.SourceOnly)
				{
					continue;
				}
				Inventory source = null;
				if (!pending.Reserves.TryGetValue(container, out source))
				{
					if (pending.Concurrent.Contains(container))
					{
						continue;
					}
					source = container != null ? container.GetInventory() : null;
				}
				if (source != null)
				{
					missing -= Mathf.Min(missing, Count(source, demand));
				}
			}
			if (missing > 0)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Sums stack sizes, so three matching stacks of 50, 50 and 7 count as 107.
	/// </summary>
	private static int Count(Inventory inventory, Demand demand)
	{
		if (inventory == null || demand == null)
		{
			return 0;
		}
		int count = 0;
		List<ItemData> allItems = inventory.GetAllItems();
		for (int i = 0; i < allItems.Count; i++)
		{
			ItemData itemData = allItems[i];
			if (Matches(itemData, demand))
			{
				count += itemData.m_stack;
			}
		}
		return count;
	}

	/// <summary>
	/// Quality -1 accepts any quality. MatchWorldLevel rejects items below the current world level.
	/// A prefab name is checked only when the demand sets one.
	/// </summary>
	private static bool Matches(ItemData item, Demand demand)
	{
		if (item == null || item.m_shared == null || demand == null)
		{
			return false;
		}
		if (item.m_shared.m_name != demand.Name)
		{
			return false;
		}
		if (demand.Quality >= 0 && item.m_quality != demand.Quality)
		{
			return false;
		}
		if (demand.MatchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
		{
			return false;
		}
		if (!string.IsNullOrEmpty(demand.PrefabName) && (item.m_dropPrefab == null || item.m_dropPrefab.name != demand.PrefabName))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// A request counts as in flight while the plugin's GetPackage returns a package for its id. Id
	/// 0 means no request, and any reflection error is treated as finished so waiting cannot stall
	/// on it.
	/// </summary>
	private static bool RequestExists(int id)
	{
		if (!_available || id == 0)
		{
			return false;
		}
		try
		{
			if (_getPackageClosed == null)
			{
				_getPackageClosed = _getPackageGeneric.MakeGenericMethod(_iPackageType);
			}
			return _getPackageClosed.Invoke(null, new object[] { id }) != null;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Searches only during an active action, chest by chest in match order and each reserve
	/// bottom-left first. It returns the first stack with the same name, the same quality unless
	/// quality is negative, and the same prefab unless prefabName is empty.
	/// </summary>
	internal static ItemData FindReservedItem(string name, int quality, string prefabName)
	{
		if (_active == null)
		{
			return null;
		}
		List<Container> matching = ContainerRegistry.GetMatching(_active.Context);
		for (int i = 0; i < matching.Count; i++)
		{
			if (!_active.Reserves.TryGetValue(matching[i], out var reserve))
			{
				continue;
			}
			List<ItemData> items = RefillSelection.BottomLeftFirst(reserve);
			for (int j = 0; j < items.Count; j++)
			{
				ItemData itemData = items[j];
				if (itemData == null || itemData.m_shared == null || itemData.m_shared.m_name != name)
				{
					continue;
				}
				if (quality >= 0 && itemData.m_quality != quality)
				{
					continue;
				}
				if (string.IsNullOrEmpty(prefabName) || (itemData.m_dropPrefab != null && itemData.m_dropPrefab.name == prefabName))
				{
					return itemData;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Works on a copy, so the caller's array is untouched. Each item argument that is not in the
	/// player's inventory is replaced by a matching stack from a reserve, when one exists. Outside
	/// an active action the original array is returned.
	/// </summary>
	internal static object[] RefreshItemArgs(object[] args)
	{
		if (args == null || _active == null)
		{
			return args;
		}
		object[] result = (object[])args.Clone();
		for (int i = 0; i < result.Length; i++)
		{
			ItemData itemData = result[i] as ItemData;
			if (itemData == null || itemData.m_shared == null)
			{
				continue;
			}
			Player localPlayer = Player.m_localPlayer;
			if (localPlayer == null || !localPlayer.GetInventory().ContainsItem(itemData))
			{
				string prefabName = itemData.m_dropPrefab != null ? itemData.m_dropPrefab.name : null;
				ItemData reserved = FindReservedItem(itemData.m_shared.m_name, itemData.m_quality, prefabName);
				if (reserved != null)
				{
					result[i] = reserved;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Queues one job per reserve that still holds items or while any request id remains, because
	/// items can arrive after the action ended. Each job copies every id of the action, so all its
	/// chests wait for all outstanding requests.
	/// </summary>
	private static void RefundLeftovers(PendingAction pending)
	{
		if (pending == null || pending.Reserves.Count == 0)
		{
			return;
		}
		foreach (KeyValuePair<Container, Inventory> entry in pending.Reserves)
		{
			// Requests still in flight go with the job, so items that arrive late are returned too.
			if (entry.Key != null && entry.Value != null && (entry.Value.NrOfItems() != 0 || pending.RequestIds.Count != 0))
			{
				RefundJob job = new RefundJob
				{
					Container = entry.Key,
					Reserve = entry.Value,
					NextTry = Time.realtimeSinceStartup
				};
				job.RequestIds.AddRange(pending.RequestIds);
				Refunds.Add(job);
				Plugin.Wake();
			}
		}
	}

	/// <summary>
	/// Walks backwards so RemoveAt keeps earlier indices valid. A job waits while any of its
	/// requests exists, finishes when its reserve is empty, gives items to the player when its
	/// chest is gone, and otherwise resends at most every half second.
	/// </summary>
	private static void UpdateRefunds()
	{
		if (!Active || Refunds.Count == 0)
		{
			return;
		}
		for (int i = Refunds.Count - 1; i >= 0; i--)
		{
			RefundJob job = Refunds[i];
			if (job == null || job.Reserve == null)
			{
				Refunds.RemoveAt(i);
				continue;
			}
			bool waiting = false;
			for (int j = job.RequestIds.Count - 1; j >= 0; j--)
			{
				if (RequestExists(job.RequestIds[j]))
				{
					waiting = true;
				}
				else
				{
					job.RequestIds.RemoveAt(j);
				}
			}
			if (waiting)
			{
				continue;
			}
			if (job.Reserve.NrOfItems() == 0)
			{
				Refunds.RemoveAt(i);
			}
			else if (job.Container == null)
			{
				ReturnReserveToPlayer(job.Reserve);
				Refunds.RemoveAt(i);
			}
			else if (Time.realtimeSinceStartup >= job.NextTry)
			{
				job.NextTry = Time.realtimeSinceStartup + 0.5f;
				StartRefund(job);
			}
		}
	}

	/// <summary>
	/// Sends each whole stack back to the job's chest. The list is copied first, since the transfer
	/// can change the reserve while it is enumerated. New request ids are added to the job, so
	/// UpdateRefunds waits for them before trying again.
	/// </summary>
	private static void StartRefund(RefundJob job)
	{
		Player localPlayer = Player.m_localPlayer;
		if (job == null || job.Container == null || job.Reserve == null || localPlayer == null)
		{
			return;
		}
		List<ItemData> items = new List<ItemData>(job.Reserve.GetAllItems());
		for (int i = 0; i < items.Count; i++)
		{
			ItemData itemData = items[i];
			if (itemData == null || itemData.m_stack <= 0)
			{
				continue;
			}
			try
			{
				object result = _addItemToChest.Invoke(null, new object[] { job.Container, itemData, job.Reserve, new Vector2i(-1, -1), localPlayer.GetZDOID(), itemData.m_stack });
				if (result == null)
				{
					continue;
				}
				PropertyInfo propertyInfo = result.GetType().GetProperty("RequestID");
				if (propertyInfo != null)
				{
					int requestId = (int)propertyInfo.GetValue(result, null);
					if (requestId != 0)
					{
						job.RequestIds.Add(requestId);
					}
				}
			}
			catch (Exception ex)
			{
				if (Plugin.Log != null)
				{
					Plugin.Log.LogWarning("MultiUserChest refund failed: " + ex.Message);
				}
			}
		}
	}

	/// <summary>
	/// Fallback for a reserve whose chest is gone. The list is copied first because each move takes
	/// the item out of the reserve.
	/// </summary>
	private static void ReturnReserveToPlayer(Inventory reserve)
	{
		Player localPlayer = Player.m_localPlayer;
		if (reserve == null || localPlayer == null)
		{
			return;
		}
		Inventory inventory = localPlayer.GetInventory();
		List<ItemData> items = new List<ItemData>(reserve.GetAllItems());
		for (int i = 0; i < items.Count; i++)
		{
			ItemData itemData = items[i];
			if (itemData != null)
			{
				inventory.MoveItemToThis(reserve, itemData);
			}
		}
	}

	/// <summary>
	/// Queues refunds for both actions before dropping them, then forgets the reflected methods so
	/// the next Active check looks up the plugin again.
	/// </summary>
	internal static void Reset()
	{
		if (_pending != null)
		{
			RefundLeftovers(_pending);
		}
		if (_active != null)
		{
			RefundLeftovers(_active);
		}
		_pending = null;
		_active = null;
		_initialized = false;
		_available = false;
		_removeItemFromChest = null;
		_addItemToChest = null;
		_getPackageGeneric = null;
		_getPackageClosed = null;
		_iPackageType = null;
	}

	/// <summary>
	/// Quality -1 means any quality; MatchWorldLevel defaults to true, so lower-level items are
	/// refused unless a caller turns it off.
	/// </summary>
	internal sealed class Demand
	{
		internal string Name;

		internal int Amount;

		internal string PrefabName;

		/// <summary>
		/// When set, only this chest is counted or asked for the demand.
		/// </summary>
		internal Container SourceOnly;

		/// <summary>
		/// When true, the player's own inventory does not count toward the amount.
		/// </summary>
		internal bool IgnorePlayer;

		internal int Quality = -1;

		internal bool MatchWorldLevel = true;
	}

	internal sealed class PendingAction
	{
		internal RouteContext Context;

		internal Func<bool> StillValid;

		internal Action Ready;

		internal Action Failed;

		internal float Started;

		/// <summary>
		/// Marks an action that cannot be met and has no request to wait for; UpdatePending fails
		/// it once callbacks are attached.
		/// </summary>
		internal bool Blocked;

		internal readonly List<Demand> Demands = new List<Demand>();

		/// <summary>
		/// Maps each concurrent chest to the inventory that receives its requested items.
		/// </summary>
		internal readonly Dictionary<Container, Inventory> Reserves = new Dictionary<Container, Inventory>();

		/// <summary>
		/// Chests that were remote and in use when Prepare ran; they are never read directly while
		/// the action runs.
		/// </summary>
		internal readonly HashSet<Container> Concurrent = new HashSet<Container>();

		internal readonly List<int> RequestIds = new List<int>();
	}

	private sealed class RefundJob
	{
		internal Container Container;

		internal Inventory Reserve;

		/// <summary>
		/// Earliest realtimeSinceStartup for the next resend; StartRefund runs at most once per
		/// half second per job.
		/// </summary>
		internal float NextTry;

		internal readonly List<int> RequestIds = new List<int>();
	}
}
/// <summary>
/// Prepare returns false when the UI plugin's postfix type is not loaded, so Harmony skips this
/// patch.
/// </summary>
[HarmonyPatch]
internal static class MyLittleUIAvailableAmountPatch
{
	private static MethodBase _target;

	private static bool Prepare()
	{
		Type type = AccessTools.TypeByName("MyLittleUI.MyLittleUI+InventoryGui_SetupRequirement_AddAvailableAmount");
		_target = type != null ? AccessTools.Method(type, "Postfix") : null;
		return _target != null;
	}

	private static MethodBase TargetMethod()
	{
		return _target;
	}

	/// <summary>
	/// Replaces the calls picked out by MethodSwaps.CountItemsFrom in that postfix with
	/// MethodSwaps.CountItemsTo.
	/// </summary>
	private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
	{
		return Redirect.Calls(instructions, Redirect.Swap(MethodSwaps.CountItemsFrom, MethodSwaps.CountItemsTo));
	}
}
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("shudnal.MyLittleUI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("valheim.exe")]
public sealed class Plugin : BaseUnityPlugin
{
	public const string Guid = "wire.valheim.balancedcraftfromnearbychests";

	public const string Name = "Wire's Balanced Craft From Nearby Chests";

	public const string Version = "0.1.11";

	internal static Plugin Instance;

	internal static ManualLogSource Log;

	private Harmony _harmony;

	/// <summary>
	/// Config and route registries are set up before patching. Each patch class is applied
	/// separately, so one failed patch is logged and the others still load.
	/// </summary>
	private void Awake()
	{
		Instance = this;
		Log = Logger;
		ModConfig.Bind(Config);
		RouteRegistry.SeedKnownRoutes();
		SharedRouteRegistry.SeedKnownGroups();
		_harmony = new Harmony(Guid);
		foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
		{
			try
			{
				if (type.IsDefined(typeof(HarmonyPatch), false)) _harmony.CreateClassProcessor(type).Patch();
			}
			catch (Exception ex)
			{
				Logger.LogError("Patch failed for " + type.FullName + ": " + ex.Message);
			}
		}
		Logger.LogInfo(Name + " " + Version + " loaded.");
	}

	private void Start()
	{
		// Unity keeps calling InvokeRepeating methods while the component is disabled, so Poll can
		// re-enable Update after it has switched itself off.
		InvokeRepeating("Poll", 0.5f, ConnectionVisuals.ContextPollSeconds);
	}

	private void Poll()
	{
		ConnectionVisuals.Poll();
		if (Busy)
		{
			enabled = true;
		}
	}

	internal static void Wake()
	{
		if (Instance != null && !Instance.enabled)
		{
			Instance.enabled = true;
		}
	}

	/// <summary>
	/// True while any part reports work: compat actions or refunds, connection visuals, the fade,
	/// or the container registry.
	/// </summary>
	private static bool Busy
	{
		get
		{
			if (!MultiUserChestCompat.NeedsUpdate && !ConnectionVisuals.Busy && !VanillaConnectionFade.Busy)
			{
				return ContainerRegistry.Busy;
			}
			return true;
		}
	}

	/// <summary>
	/// Ticks each part every frame while work remains, then disables the component to save frames;
	/// Wake and Poll turn it back on.
	/// </summary>
	private void Update()
	{
		MultiUserChestCompat.Update();
		ContainerRegistry.TickPending();
		ConnectionVisuals.Update();
		VanillaConnectionFade.Tick();
		if (!Busy)
		{
			enabled = false;
		}
	}

	/// <summary>
	/// Compat Reset runs here too, so pending reserves are queued for refund. Only this plugin's
	/// own Harmony id is unpatched.
	/// </summary>
	private void OnDestroy()
	{
		ConnectionVisuals.Cleanup();
		VanillaConnectionFade.Cleanup();
		RefillTargetRegistry.Clear();
		ContainerRegistry.Clear();
		KeywordSync.Reset();
		MultiUserChestCompat.Reset();
		if (_harmony != null)
		{
			_harmony.UnpatchAll(_harmony.Id);
		}
		Log = null;
		Instance = null;
	}
}
/// <summary>
/// Section ids for profiling; Count is the number of sections, ids 0 to 17.
/// </summary>
internal static class Prof
{
	internal const int Poll = 0;

	internal const int Update = 1;

	internal const int Rebuild = 2;

	internal const int ListRefresh = 3;

	internal const int Reindex = 4;

	internal const int CountItems = 5;

	internal const int CountChests = 6;

	internal const int HaveItem = 7;

	internal const int GetItem = 8;

	internal const int RemoveItem = 9;

	internal const int StationUse = 10;

	internal const int FindInChests = 11;

	internal const int HoverText = 12;

	internal const int DestroyHook = 13;

	internal const int ZdoText = 14;

	internal const int InventoryChanged = 15;

	internal const int BeamTransforms = 16;

	internal const int Fading = 17;

	internal const int Count = 18;

	/// <summary>
	/// Calls to Begin and End are removed when compiling unless WIRE_PROFILE is defined, and their
	/// bodies are empty anyway.
	/// </summary>
	[Conditional("WIRE_PROFILE")]
	internal static void Begin(int section)
	{
	}

	[Conditional("WIRE_PROFILE")]
	internal static void End(int section)
	{
	}
}
