using System.Collections.Generic;
using System.Linq;
using Tempo.Engine;

namespace Tempo.Services
{
// What the user's library holds, kept on the phone and never sent anywhere.
//
// The free tier keeps three workouts on the phone; Pro lifts the cap and adds
// favourites and recents. Saving past the cap is reported, not silently dropped.
//
// Workouts are stored whole rather than in a database, since a person keeps a
// handful, and reading one small file is instant.
public static class WorkoutLibrary
{
public const int FreeLimit = 3;

// Custom workouts only: the plan builder lets each block hold up to this many
// intervals.
public const int MaxIntervals = 80;

const string FileName = "workouts.json";

static List<Workout> _items;

public static event System.Action Changed;

static List<Workout> Items
{
get
{
if (_items != null) return _items;

// In screenshot mode the library starts empty instead of reading the store.
if (ShotMode.Active) return _items = new List<Workout>();

var loaded = JsonStore.Load<List<Workout>>(FileName);
// A null load is treated as damage: the file is preserved before the empty list below can be saved
// over it.
if (loaded == null) SaveQueue.PreserveDamaged(FileName);

_items = new List<Workout>();

// Loading runs constructors in this library, and one workout it cannot
// make should not keep every other one from loading. A bad entry is
// skipped and preserved, never promoted into an empty valid list.
bool anySkipped = false;
// From here a missing or unreadable file behaves exactly like an empty library.
loaded ??= new List<Workout>();
foreach (var raw in loaded)
{
if (raw == null) continue;
try { _items.Add(Sanitize(raw)); }
catch { anySkipped = true; }
}

if (anySkipped) SaveQueue.PreserveDamaged(FileName);

// An id is edited inside the app by nothing, but a hand-made file
// could repeat one, and repeated ids would make saving ambiguous.
var seen = new HashSet<string>();
foreach (var w in _items)
{
// The first holder of an id keeps it, and later copies get a fresh one. The new id is added to the
// set too, so it cannot clash with any id further down.
if (!seen.Add(w.Id)) { w.Id = System.Guid.NewGuid().ToString("N"); seen.Add(w.Id); }
}
return _items;
}
}

// Hands the library a set in place of what the store would have supplied.
public static void UseDemo(List<Workout> demo)
    => _items = demo.Select(Sanitize).ToList();

public static int Count => Items.Count;

// True while there is room for another workout on the phone.
//
// Editing one already there has to stay welcome even at the cap, so this is
// asked about a *new* workout, never about a changed one.
public static bool CanAdd => ProManager.IsPro || Items.Count < FreeLimit;

// What the library list shows, ordered for the person.
//
// Pro puts favourites first, so the workouts most likely to be started are
// never below one that has only been opened once. The free tier keeps the
// order they were added in, since there is nothing to order them by.
public static List<Workout> Displayed()
{
var all = Items.ToList();
return ProManager.IsPro
? all.OrderByDescending(w => w.Favorite).ToList()
: all;
}

public static Workout Find(string id)
    => id != null ? Items.FirstOrDefault(w => w.Id == id) : null;

// Adds the workout, or replaces one with the same id. A workout is never
// renamed into being something else, so "save" and "duplicate" are the
// same operation: give it a fresh id.
public static SaveResult Save(Workout w)
{
Sanitize(w);

// A saved workout is plain and carries no template.
w.Template = "";

// Matching is by id alone. An id this list has not seen is treated as a new workout and is subject
// to the cap below.
int at = Items.FindIndex(x => x.Id == w.Id);
if (at >= 0)
{
// Editing is not starring, so keep the existing favourite flag
// rather than resetting it every time the name changes.
w.Favorite = Items[at].Favorite;
// Created survives an edit the same way, so an edit never looks like a new workout.
w.Created = Items[at].Created;
Items[at] = w;
Persist();
return SaveResult.Updated;
}

// The cap is checked only after an update has had its chance, so editing at the cap still
// succeeds.
if (!CanAdd) return SaveResult.Limit;

Items.Add(w);
Persist();
return SaveResult.Added;
}

public static void Delete(string id)
{
if (Items.RemoveAll(w => w.Id == id) > 0) Persist();
}

public static void ToggleFavorite(string id)
{
var w = Find(id);
if (w == null) return;
w.Favorite = !w.Favorite;
Persist();
}

// Called when a session is finished from the library, so recents can
// attribute it. The session itself is logged elsewhere.
public static void MarkUsed(string id)
{
var w = Find(id);
if (w == null) return;
// This goes straight to the queue without Persist, so the list does not raise Changed for a time
// stamp.
w.LastUsed = System.DateTime.Now;
SaveQueue.Enqueue(FileName, Snapshot());
}

// Adds imported workouts, returning how many were added.
//
// Stops at the free cap rather than refusing the whole file, since a
// file is brought in to be taken rather than used whole.
public static int Import(IEnumerable<Workout> workouts)
{
var added = new List<Workout>();

foreach (var w in workouts)
{
if (w == null) continue;
// The cap counts both the workouts already here and those accepted from this file. With two stored
// and a free tier of three, only the first valid entry gets in.
if (!ProManager.IsPro && Items.Count + added.Count >= FreeLimit) break;

// A file can name any id, and one that matches a workout already
// here would make saving ambiguous, so a clashing one is replaced.
try
{
// The clone keeps the sanitized id, so the clash check below sees the id the file gave.
var copy = Sanitize(w).Clone(newId: false);
if (Items.Any(x => x.Id == copy.Id) || added.Any(x => x.Id == copy.Id))
copy.Id = System.Guid.NewGuid().ToString("N");
copy.Favorite = false;   // not carried in
added.Add(copy);
}
catch {
// One bad entry must not take the file's workouts with it.
}
}

// When nothing was added, nothing is saved and Changed is not raised.
if (added.Count == 0) return 0;

Items.AddRange(added);
Persist();
return added.Count;
}

// The library as it should be written out, ids and dates kept.
static List<Workout> Snapshot()
    => Items.Select(w => w.Clone(newId: false)).ToList();

static void Persist()
{
// Queued rather than written. The library is edited a field at a time,
// and this snapshot is taken now, when the edit is made.
SaveQueue.Enqueue(FileName, Snapshot());
Changed?.Invoke();
}

// Trims anything a hand-edited or imported file could use to break a screen:
// empty name, nonsense times, a runaway round count, an unknown kind.
public static Workout Sanitize(Workout w)
{
w.Id = string.IsNullOrWhiteSpace(w.Id) ? System.Guid.NewGuid().ToString("N") : w.Id;
w.Name = (w.Name ?? "").Trim();
// Names are cut at 60 characters after trimming, so the limit never counts surrounding spaces.
if (w.Name.Length > 60) w.Name = w.Name[..60];

w.Template ??= "";
if (w.Kind != WorkoutKind.Simple && w.Kind != WorkoutKind.Custom)
w.Kind = WorkoutKind.Simple;

w.Prepare = System.Math.Clamp(w.Prepare, 0, 600);
w.Cooldown = System.Math.Clamp(w.Cooldown, 0, 3600);
// Work has a floor of 1 second while Rest may be 0, so a round always has some work in it.
w.Work = System.Math.Clamp(w.Work, 1, 5999);
w.Rest = System.Math.Clamp(w.Rest, 0, 5999);
w.Rounds = System.Math.Clamp(w.Rounds, 1, 99);
w.Sets = System.Math.Clamp(w.Sets, 1, 20);
w.SetRest = System.Math.Clamp(w.SetRest, 0, 3600);

w.Blocks ??= new List<Block>();
w.Blocks.RemoveAll(b => b == null);
foreach (var b in w.Blocks)
{
b.Name ??= "";
b.Repeats = System.Math.Clamp(b.Repeats, 1, 99);
b.Items ??= new List<IntervalItem>();
b.Items.RemoveAll(i => i == null);
// Intervals beyond MaxIntervals are dropped from the end, so the first 80 in file order are kept.
if (b.Items.Count > MaxIntervals)
b.Items.RemoveRange(MaxIntervals, b.Items.Count - MaxIntervals);
foreach (var step in b.Items)
{
step.Name = (step.Name ?? "").Trim();
if (step.Name.Length > 40) step.Name = step.Name[..40];
step.Kind = step.Kind == StepKind.Work ? StepKind.Work : StepKind.Rest;
step.Seconds = System.Math.Clamp(step.Seconds, 1, 5999);
}
}
// A custom workout always has at least one block holding at least one
// work interval, so the player and the summary never see an empty one.
if (w.Kind == WorkoutKind.Custom)
{
if (w.Blocks.Count == 0) w.Blocks.Add(new Block());
// Only a work interval counts. A block holding only rest still gets a 30-second work step inserted
// at the front of the first block.
if (!w.Blocks.Any(b => b.Items.Any(i => i.Kind == StepKind.Work)))
w.Blocks[0].Items.Insert(0, new IntervalItem { Name = "", Kind = StepKind.Work, Seconds = 30 });
// For a custom workout the round count follows the first block's repeats and is not kept on its
// own, so any edit to Rounds is overwritten here.
w.Rounds = System.Math.Clamp(w.Blocks[0].Repeats, 1, 99);
}
return w;
}
}
}
