/*
 * Builds a WPF 3D tabletop with a board of cells and four hand slots, keeps one animated Piece for
 * each Die, and turns mouse points back into cell or slot ids. Ids 0 up to rows*3-1 are board
 * cells and HandStart+slot are hand slots. The same ids key hitIds for picking, choose the rim
 * outline that Mark shows, and feed Destination for placement. Sync matches the pieces to a Run,
 * giving each piece From, To, Begin and Duration. Tick must then be called on every frame with the
 * same clock to move pieces and retire dissolved ones. Pick hit-tests registered meshes first,
 * then falls back to a ray-box and plane test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace MosaicRoll.ThreeD {
    internal sealed class Table {
        /// <summary>
        /// Ids at or above this are hand slots (10 to 13). Board cells never go above 8, so the two
        /// ranges never overlap.
        /// </summary>
        public const int HandStart = 10;
        /// <summary>
        /// Uses the same time units as the now passed to Sync and Tick. A hand roll lasts three
        /// quarters of this, about .69.
        /// </summary>
        public const double RollTime = .92;
        public readonly Viewport3D View = new Viewport3D();
        private readonly PerspectiveCamera camera = new PerspectiveCamera{ FieldOfView = 43, NearPlaneDistance = .1, FarPlaneDistance = 80 };
        private readonly Model3DGroup root = new Model3DGroup();
        private readonly Model3DGroup decorations = new Model3DGroup(), board = new Model3DGroup(), highlights = new Model3DGroup(), matches = new Model3DGroup(), pieces = new Model3DGroup();
        /// <summary>
        /// Maps each GeometryModel3D of a tile, a well or a die to its id. Entries must be removed
        /// when a model leaves the scene or changes id, or Pick would return stale ids.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, int> hitIds = new Dictionary<GeometryModel3D, int>();
        private readonly Dictionary<Die, Piece> dice = new Dictionary<Die, Piece>();
        /// <summary>
        /// Rims 0 to 8 frame board cells and rims 9 to 12 frame the hand wells. Slot rims are
        /// indexed by 9+slot, not by HandStart+slot. dieModels 0 to 3 are the glazes and 4 is
        /// stone.
        /// </summary>
        private readonly Model3DGroup[] rims = new Model3DGroup[13], dieModels = new Model3DGroup[5];
        private readonly Material gold, darkGold;
        private readonly Material porcelain, columnGlow;
        private readonly Material shadow;
        private readonly Material walnut = Meshes.Matte(0x30251E), slate = Meshes.Matte(0x1B2B39), clay = Meshes.Matte(0xA67D5A),
            cobalt = Meshes.Finish(Meshes.Solid(0x183453), 38, .21);
        /// <summary>
        /// selected is a hand slot index from 0 to 3, or -1 for none. hover and keyFocus hold cell
        /// ids.
        /// </summary>
        private int rows, selected = -1, hover = -1, keyFocus = -1;
        private bool chiseling;
        private Run run;
        /// <summary>
        /// Azimuth and elevation are in degrees. Together with distance they place the camera on a
        /// sphere around the target in UpdateCamera.
        /// </summary>
        private double azimuth, elevation, distance;

        /// <summary>
        /// Materials are built before BuildTable and MakeDie because both use them. rows starts at
        /// 0, so ConfigureBoard(2) always builds the first board and sets the camera.
        /// </summary>
        public Table(BitmapSource mat, BitmapSource ceramic) {
            gold = Meshes.Finish(Meshes.Solid(0xF7CE80), 40, .24);
            darkGold = Meshes.Matte(0x895829);
            porcelain = Meshes.Finish(new ImageBrush(ceramic){ Stretch = Stretch.Fill }, 32, .22);
            columnGlow = Meshes.Finish(Meshes.Solid(0x73E6DD), 35, .22);
            shadow = Shadow(); View.ClipToBounds = true; View.Camera = camera;
            View.Children.Add(new ModelVisual3D{ Content = root });
            root.Children.Add(new AmbientLight(Meshes.ColorOf(0x696B77)));
            root.Children.Add(new DirectionalLight(Meshes.ColorOf(0xE6CDA9), new Vector3D(-.58, -1, -.55)));
            root.Children.Add(new DirectionalLight(Meshes.ColorOf(0x6989BA), new Vector3D(.8, -.28, .8)));
            root.Children.Add(decorations); root.Children.Add(highlights); root.Children.Add(matches); root.Children.Add(pieces);
            BuildTable(mat);
            // i%4 gives glazes 0 to 3 for the first four templates, and the fifth (index 4) is the
            // stone die.
            for (int i = 0; i < dieModels.Length; i++) dieModels[i] = MakeDie(i % 4, i == 4);
            ConfigureBoard(2);
        }

        /// <summary>
        /// Builds the static scenery: floor, table, mat, tray, four registered hand wells and two
        /// angled holders. The board frame is added as its own group so ConfigureBoard can rebuild
        /// it.
        /// </summary>
        private void BuildTable(BitmapSource mat) {
            Material room = Meshes.Matte(0x64432F), top = Meshes.Finish(new ImageBrush(mat){ Stretch = Stretch.Fill }, 20, .055),
                wood = Meshes.Finish(Wood(), 22, .08);
            Add(Meshes.Box(27, .25, 27, .1, Meshes.Matte(0x131B28)), 0, -1.02, .1);
            Add(Meshes.Box(9.5, .43, 8.48, .13, wood, walnut, walnut, walnut, room, walnut), 0, -.67, .46);
            Add(Meshes.Box(8.73, .08, 7.77, .03, top, cobalt, cobalt, cobalt, cobalt, cobalt), 0, -.41, .46);
            decorations.Children.Add(board);
            Add(Meshes.Box(4.83, .245, 1.27, .11, cobalt), 0, -.217, 2.83);
            Add(Meshes.Box(4.68, .073, 1.11, .034, darkGold), 0, -.077, 2.83);
            Add(Meshes.Box(4.56, .085, 1.018, .035, slate), 0, -.042, 2.83);
            for (int slot = 0; slot < Run.HandSize; slot++) {
                Point3D at = SlotBase(slot); var well = Meshes.Box(.99, .1, .92, .043, Meshes.Matte(0x273C51));
                // Each well's meshes are registered as HandStart+slot, so clicking an empty well
                // still picks the slot.
                Add(well, at.X, -.002, at.Z); Register(well, HandStart + slot);
                rims[9 + slot] = Outline(.88, at.X, .05, at.Z);
            }
            // Two mirrored holders sit at x = ±3.17 and are turned ±24 degrees about Y. The
            // rotation goes first in the group, so each holder turns about its own center before
            // its placement transform moves it.
            foreach (int side in new int[] { -1, 1 }) {
                var holder = Meshes.At(Meshes.Box(.66, .12, .66, .05, porcelain, clay, clay, clay, clay, clay), Meshes.Point(side * 3.17, -.3, -1.95));
                var rotation = new Transform3DGroup(); rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), side * 24)));
                rotation.Children.Add(holder.Transform); holder.Transform = rotation; decorations.Children.Add(holder);
            }
        }

        /// <summary>
        /// Rebuilds the board only when the row count changes. It first removes the old tiles' hit
        /// ids so Pick cannot find meshes that are gone. For rows 3, center is -.31 and crop is 0.
        /// For rows 2, center becomes .3725 and the frame loses 1.365 (one cell pitch) in depth.
        /// This drops the row farthest toward -Z, matching CellBase.
        /// </summary>
        private void ConfigureBoard(int count) {
            if (rows == count) return;
            foreach (Model3DGroup group in board.Children) foreach (GeometryModel3D child in group.Children) hitIds.Remove(child);
            board.Children.Clear(); rows = count;
            double center = -.31 + (3 - rows) * 0.6825, crop = (3 - rows) * 1.365;
            board.Children.Add(Meshes.At(Meshes.Box(4.64, .15, 4.64 - crop, .065, walnut), Meshes.Point(0, -.31, center)));
            board.Children.Add(Meshes.At(Meshes.Box(4.7, .36, 4.7 - crop, .15, cobalt), Meshes.Point(0, -.105, center)));
            board.Children.Add(Meshes.At(Meshes.Box(4.58, .077, 4.58 - crop, .031, darkGold), Meshes.Point(0, .058, center)));
            board.Children.Add(Meshes.At(Meshes.Box(4.44, .12, 4.44 - crop, .05, slate), Meshes.Point(0, .118, center)));
            for (int i = 0; i < rows * Run.Columns; i++) {
                Point3D at = CellBase(i); var tile = Meshes.At(Meshes.Box(1.28, .175, 1.28, .058, porcelain, clay, clay, clay, clay, clay), Meshes.Point(at.X, .261, at.Z));
                board.Children.Add(tile); Register(tile, i); rims[i] = Outline(1.18, at.X, .358, at.Z);
            }
            // The camera distance and look target both depend on rows, so the camera is reset
            // after every rebuild.
            ResetCamera();
        }

        /// <summary>
        /// Nine colour stops run from top to bottom at even positions i/8, from 0 to 1.
        /// </summary>
        private static Brush Wood() { var brush = new LinearGradientBrush(); brush.StartPoint = new Point(0, 0); brush.EndPoint = new Point(0, 1); int[] colors = new int[] { 0x413026, 0x573B2C, 0x382821, 0x4B3427, 0x664A35, 0x382821, 0x4D382B, 0x654532, 0x463025 }; for (int i = 0; i < colors.Length; i++) brush.GradientStops.Add(new GradientStop(Meshes.ColorOf(colors[i]), i / (double)(colors.Length - 1))); return brush; }
        private void Add(Model3DGroup model, double x, double y, double z) { decorations.Children.Add(Meshes.At(model, Meshes.Point(x, y, z))); }
        /// <summary>
        /// Overwrites existing entries, so registering a model again moves it to the new id.
        /// </summary>
        private void Register(Model3DGroup model, int id) { foreach (GeometryModel3D child in model.Children) hitIds[child] = id; }

        /// <summary>
        /// Four gold strips .03 wide form a square frame of the given size around (x, z). The
        /// (size-.03)/2 offset keeps each strip inside the edge: for size 1.18 the strips sit at
        /// ±.575.
        /// </summary>
        private Model3DGroup Outline(double size, double x, double y, double z) {
            var group = new Model3DGroup();
            foreach (int side in new int[] { -1, 1 }) {
                GeometryModel3D horizontal = Meshes.Plane(size, .03, gold), vertical = Meshes.Plane(.03, size, gold);
                horizontal.Transform = new TranslateTransform3D(x, y, z + side * (size - .03) / 2);
                vertical.Transform = new TranslateTransform3D(x + side * (size - .03) / 2, y, z);
                group.Children.Add(horizontal); group.Children.Add(vertical);
            } return group;
        }

        /// <summary>
        /// cell%3 picks the column, at x = -1.365, 0 or 1.365. The row term adds 2-rows, so the
        /// last row always lands at z = 1.055. For example, with rows 3, cell 4 is at (0, .35,
        /// -.31).
        /// </summary>
        private Point3D CellBase(int cell) { return Meshes.Point((cell % Run.Columns - 1) * 1.365, .35, -.31 + (cell / Run.Columns + 2 - rows) * 1.365); }
        /// <summary>
        /// Slots are 1.105 apart and centered on x = 0: -1.6575, -.5525, .5525 and 1.6575.
        /// </summary>
        private static Point3D SlotBase(int slot) { return Meshes.Point((slot - 1.5) * 1.105, .052, 2.83); }
        /// <summary>
        /// Raises the point by .43, half the .86 die edge, so a die rests on the tile or well
        /// surface.
        /// </summary>
        private Point3D Destination(int id) { Point3D at = id >= HandStart ? SlotBase(id - HandStart) : CellBase(id); at.Y += .43; return at; }
        public void ResetCamera() { azimuth = 17; elevation = 59; distance = rows == 2 ? 10.95 : 11.85; UpdateCamera(); }
        public void TopView() { azimuth = 0; elevation = 87; distance = Math.Max(distance, 11.65); UpdateCamera(); }
        /// <summary>
        /// Azimuth is clamped to ±68 and elevation to 36 to 87. TopView stays within the same
        /// elevation limit.
        /// </summary>
        public void Orbit(double x, double y) { azimuth = Math.Max(-68, Math.Min(68, azimuth + x)); elevation = Math.Max(36, Math.Min(87, elevation + y)); UpdateCamera(); }
        public void Zoom(double factor) { distance = Math.Max(9.6, Math.Min(15.5, distance * factor)); UpdateCamera(); }
        /// <summary>
        /// Uses spherical coordinates: azimuth 0 puts the camera on the +Z side looking toward -Z.
        /// Elevation never reaches 90, so LookDirection never becomes parallel to the fixed up
        /// vector.
        /// </summary>
        private void UpdateCamera() {
            double yaw = azimuth * Math.PI / 180, pitch = elevation * Math.PI / 180; Point3D target = Meshes.Point(0, -.04, rows == 2 ? 1.12 : .58);
            camera.Position = target + new Vector3D(Math.Sin(yaw) * Math.Cos(pitch) * distance, Math.Sin(pitch) * distance, Math.Cos(yaw) * Math.Cos(pitch) * distance);
            camera.LookDirection = target - camera.Position; camera.UpDirection = new Vector3D(0, 1, 0);
        }

        /// <summary>
        /// Returns a cell or slot id, or -1. Every mesh under the point is visited and the nearest
        /// registered one wins. boardOnly ignores ids at or above HandStart. Callers pass it during a
        /// drag, so the dragged hand die, still registered under its slot, is never the drop target.
        /// </summary>
        public int Pick(Point point, bool boardOnly = false) {
            if (point.X < 0 || point.Y < 0 || point.X >= View.ActualWidth || point.Y >= View.ActualHeight) return -1;
            int hit = -1; double distance = double.PositiveInfinity;
            VisualTreeHelper.HitTest(View, null, result => {
                RayMeshGeometry3DHitTestResult mesh = result as RayMeshGeometry3DHitTestResult;
                int id; GeometryModel3D model = mesh == null ? null : mesh.ModelHit as GeometryModel3D;
                if (model != null && hitIds.TryGetValue(model, out id) && (!boardOnly || id < HandStart) && mesh.DistanceToRayOrigin < distance) { hit = id; distance = mesh.DistanceToRayOrigin; }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(point));
            return hit < 0 ? PickBounds(point, boardOnly) : hit;
        }
        /// <summary>
        /// Fallback picking. The pointer ray is tested against each live piece's cube in the
        /// piece's local space; the .43 half-size matches the die edge. If no die is hit, the ray
        /// is cut with the plane y = .349 and the cell whose 1.28-wide tile (half .64) contains
        /// that point is returned.
        /// </summary>
        private int PickBounds(Point point, bool boardOnly) {
            Vector3D ray = PointerRay(point); Point3D origin = camera.Position; double best = double.PositiveInfinity; int result = -1;
            foreach (Piece piece in dice.Values)
                if (!piece.Removing && !piece.Dragged && (!boardOnly || piece.Id < HandStart)) {
                    // A singular transform has no inverse, and such a piece is skipped.
                    GeneralTransform3D inverse = piece.Node.Transform.Inverse; if (inverse == null) continue;
                    // The direction is found by transforming a second point, so translation
                    // cancels out. Pieces that are not removing have scale 1, so near values can
                    // be compared across pieces.
                    Point3D local = inverse.Transform(origin); Vector3D direction = inverse.Transform(origin + ray) - local;
                    double near = 0, far = best;
                    // far starts at the best hit so far, so a piece wins only when it is closer
                    // than every earlier one.
                    if (IntersectSlab(local.X, direction.X, .43, ref near, ref far) && IntersectSlab(local.Y, direction.Y, .43, ref near, ref far) && IntersectSlab(local.Z, direction.Z, .43, ref near, ref far)) { result = piece.Id; best = near; }
                }
            if (result >= 0) return result;
            Point3D plane = PointOnPlane(point, .349);
            for (int i = 0; i < rows * Run.Columns; i++) { Point3D at = CellBase(i); if (Math.Abs(plane.X - at.X) < .64 && Math.Abs(plane.Z - at.Z) < .64) return i; }
            return -1;
        }
        /// <summary>
        /// Slab test for one axis. A ray parallel to the slab hits only if its origin lies inside.
        /// Otherwise the entry and exit t values narrow [near, far]. For example, origin -2,
        /// direction 1 and half .43 give t from 1.57 to 2.43. The test fails once the interval is
        /// empty.
        /// </summary>
        private static bool IntersectSlab(double origin, double direction, double half, ref double near, ref double far) {
            if (Math.Abs(direction) < .00001) return Math.Abs(origin) <= half;
            double t1 = (-half - origin) / direction, t2 = (half - origin) / direction;
            near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2)); return far >= near;
        }
        /// <summary>
        /// Builds an unnormalized ray from the camera basis. x maps to -1..1 across the width. Both
        /// offsets scale by tan of half the FieldOfView over the width, since WPF's
        /// PerspectiveCamera FieldOfView is horizontal. The viewport center gives exactly forward.
        /// </summary>
        private Vector3D PointerRay(Point point) {
            Vector3D forward = camera.LookDirection; forward.Normalize();
            Vector3D right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, forward);
            double tan = Math.Tan(camera.FieldOfView * Math.PI / 360), width = Math.Max(View.ActualWidth, 1);
            return forward + right * ((point.X * 2 / width - 1) * tan) + up * ((View.ActualHeight - point.Y * 2) * tan / width);
        }
        private Point3D PointOnPlane(Point point, double height) {
            // When the ray does not point clearly downward, it returns a point 15 ray lengths out,
            // instead of dividing by a tiny or positive Y.
            Vector3D ray = PointerRay(point); if (ray.Y > -.05) return camera.Position + ray * 15;
            return camera.Position + ray * ((height - camera.Position.Y) / ray.Y);
        }
        public void Focus(int slot, int hovered, int keyboard, bool chisel) {
            // Skips the rebuild when nothing changed, since callers may report the same focus on
            // every mouse move.
            if (slot == selected && hovered == hover && keyboard == keyFocus && chisel == chiseling) return;
            selected = slot; hover = hovered; keyFocus = keyboard; chiseling = chisel; Mark();
        }
        private void Mark() {
            highlights.Children.Clear(); if (run == null) return;
            for (int i = 0; i < run.Board.Length; i++) {
                // A hovered cell is a target when the selected hand die can go there, or in chisel
                // mode when the cell holds a stone die. The keyboard focus cell is shown either
                // way.
                bool target = i == hover && (run.CanPlace(selected, i) || chiseling && run.Board[i] != null && run.Board[i].Stone);
                if (target || i == keyFocus) highlights.Children.Add(rims[i]);
            }
            if (selected >= 0) highlights.Children.Add(rims[9 + selected]);
        }
        /// <summary>
        /// For a column match, Axis is the column and index steps through rows (index*3+Axis). For
        /// a row match it is the reverse.
        /// </summary>
        private Point3D MatchCell(Match match, int index) { return CellBase(match.Column ? index * Run.Columns + match.Axis : match.Axis * Run.Columns + index); }
        /// <summary>
        /// Draws two parallel rails along each scored line. The length is the distance between the
        /// end cell centers plus 1.31, so the rails cover the full end tiles. They sit ±.639 to
        /// either side. Column rails use columnGlow at y .365, and row rails use gold at .37.
        /// </summary>
        private void ShowMatches(IEnumerable<Match> lines) {
            matches.Children.Clear();
            foreach (Match match in lines) {
                Point3D first = MatchCell(match, match.First), last = MatchCell(match, match.Last);
                double length = (last - first).Length + 1.31;
                foreach (int side in new int[] { -1, 1 }) {
                    GeometryModel3D rail = Meshes.Plane(match.Column ? .072 : length, match.Column ? length : .072, match.Column ? columnGlow : gold);
                    rail.Transform = new TranslateTransform3D((first.X + last.X) / 2 + (match.Column ? side * .639 : 0), match.Column ? .365 : .37, (first.Z + last.Z) / 2 + (match.Column ? 0 : side * .639));
                    matches.Children.Add(rail);
                }
            }
        }
        /// <summary>
        /// Projects a point just before the line's first cell into viewport pixels. This is the
        /// inverse of PointerRay: the pixel scale is width / (2 * depth * tan(half FOV)), measured
        /// along the camera's right and up vectors.
        /// </summary>
        public Point MatchAnchor(Match match) {
            Point3D point = MatchCell(match, match.First); if (match.Column) point.Z -= .81; else point.X -= .82; point.Y = .54;
            Vector3D forward = camera.LookDirection; forward.Normalize();
            Vector3D right = Vector3D.CrossProduct(forward, camera.UpDirection); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, forward), delta = point - camera.Position;
            double depth = Vector3D.DotProduct(delta, forward), scale = View.ActualWidth / (2 * depth * Math.Tan(camera.FieldOfView * Math.PI / 360));
            return new Point(View.ActualWidth / 2 + Vector3D.DotProduct(delta, right) * scale,
                View.ActualHeight / 2 - Vector3D.DotProduct(delta, up) * scale);
        }

        public void Clear() {
            // Once run is null, Mark only clears the highlights.
            foreach (Piece piece in dice.Values.ToArray()) Delete(piece); dice.Clear(); run = null; matches.Children.Clear(); Mark();
        }
        /// <summary>
        /// Matches the pieces to state. Each die in the board or hand gets a target id; Add throws
        /// if the same Die appears twice. Dice no longer present are deleted, or dissolved when
        /// they were on the board. New dice appear at their target. Existing dice animate when
        /// their id or stone flag changed, or after a drag.
        /// </summary>
        public void Sync(Run state, double now, bool roll = false, bool dissolve = false, IEnumerable<Match> scored = null) {
            run = state; ConfigureBoard(state.Rows);
            var active = new Dictionary<Die, int>(); for (int i = 0; i < state.Board.Length; i++) if (state.Board[i] != null) active.Add(state.Board[i], i);
            for (int i = 0; i < Run.HandSize; i++) if (state.Hand[i] != null) active.Add(state.Hand[i], HandStart + i);
            // ToArray is needed because dice may be removed inside the loop.
            foreach (var current in dice.ToArray()) {
                Piece piece = current.Value;
                if (!active.ContainsKey(current.Key) && !piece.Removing) {
                    Unregister(piece);
                    // A dissolving piece stays in dice, already unregistered, until Tick finishes
                    // its .5 fade and deletes it.
                    if (dissolve && piece.Id < HandStart) { piece.From = Current(piece); piece.Begin = now; piece.Duration = .5; piece.Removing = true; piece.Dragged = false; }
                    else { Delete(piece); dice.Remove(current.Key); }
                }
            }
            foreach (var entry in active) {
                Die die = entry.Key; int target = entry.Value; Piece piece;
                if (!dice.TryGetValue(die, out piece)) {
                    piece = Create(die, target); dice.Add(die, piece);
                    // Rolled hand dice start one after another, Slot*.075 apart. Tick clamps t at
                    // 0 before Begin, so each die waits at its start pose.
                    if (roll && target >= HandStart) { piece.Begin = now + die.Slot * .075; piece.Duration = RollTime * .75; piece.Rolling = true; }
                } else if (target != piece.Id || piece.Stone != die.Stone || piece.Dragged) {
                    // Unregister comes before SetModel and Register after it, because SetModel
                    // replaces the child meshes that hitIds keys on.
                    Unregister(piece); piece.From = Current(piece); piece.To = Destination(target); piece.Id = target;
                    piece.Begin = now; piece.Duration = .31; piece.Dragged = false; piece.Rolling = false;
                    if (piece.Stone != die.Stone) SetModel(piece, die);
                    Register(piece.Node, target);
                }
            }
            // Passed scored lines take priority over the preview. Tick runs at once, so pieces
            // show their start pose in the same frame.
            ShowMatches(scored ?? state.Preview().Matches); Mark(); Tick(now);
        }
        /// <summary>
        /// Begin -10 with zero Duration makes t equal 1, so a new piece shows at its destination
        /// right away. The transform rotates and scales about the die center before translating.
        /// The shadow plane lives outside Node, so it neither spins nor is pickable.
        /// </summary>
        private Piece Create(Die die, int id) {
            var piece = new Piece{ Id = id, Node = new Model3DGroup(), Rotation = new QuaternionRotation3D(), Position = new TranslateTransform3D(),
                Scale = new ScaleTransform3D(), Shade = Meshes.Plane(1.38, 1.27, shadow), To = Destination(id), Begin = -10 };
            piece.From = piece.To;
            var transform = new Transform3DGroup(); transform.Children.Add(new RotateTransform3D(piece.Rotation)); transform.Children.Add(piece.Scale); transform.Children.Add(piece.Position);
            piece.Node.Transform = transform; SetModel(piece, die); pieces.Children.Add(piece.Shade); pieces.Children.Add(piece.Node); Register(piece.Node, id);
            return piece;
        }
        /// <summary>
        /// Clones the children of the frozen shared template, so each piece owns separate meshes
        /// for hitIds. Glaze must cast to 0 to 3.
        /// </summary>
        private void SetModel(Piece piece, Die die) { piece.Node.Children.Clear(); foreach (Model3D child in dieModels[die.Stone ? 4: (int)die.Glaze].Children) piece.Node.Children.Add(child.Clone()); piece.Stone = die.Stone; }
        private static Point3D Current(Piece piece) { return Meshes.Point(piece.Position.OffsetX, piece.Position.OffsetY, piece.Position.OffsetZ); }
        private void Unregister(Piece piece) { foreach (GeometryModel3D child in piece.Node.Children) hitIds.Remove(child); }
        private void Delete(Piece piece) { Unregister(piece); pieces.Children.Remove(piece.Shade); pieces.Children.Remove(piece.Node); }
        /// <summary>
        /// Holds the die on the plane y = 1.16 under the mouse. Tick skips dragged pieces, and the
        /// next Sync sees Dragged and animates the die to its target.
        /// </summary>
        public void Drag(Die die, Point mouse) { Piece piece; if (!dice.TryGetValue(die, out piece)) return; piece.Dragged = true; Move(piece, PointOnPlane(mouse, 1.16)); }
        public void Tick(double now) {
            List<Die> removed = null;
            foreach (var current in dice) {
                Die die = current.Key; Piece piece = current.Value; if (piece.Dragged) continue;
                // Zero or negative Duration means finished. Otherwise t is the elapsed fraction
                // clamped to 0..1.
                double t = piece.Duration <= 0 ? 1 : Math.Max(0, Math.Min(1, (now - piece.Begin) / piece.Duration));
                Point3D position = piece.To; Quaternion rotation = Orientation(die);
                if (piece.Removing) {
                    // Finished removals are collected and deleted after the loop, because dice
                    // cannot change during enumeration.
                    if (t >= 1) { if (removed == null) removed = new List<Die>(); removed.Add(die); continue; }
                    // A dissolving die rises 1.05, shrinks to nothing and turns 155 degrees over
                    // its life.
                    position = piece.From + new Vector3D(0, t * 1.05, 0);
                    piece.Scale.ScaleX = piece.Scale.ScaleY = piece.Scale.ScaleZ = 1 - t;
                    rotation = new Quaternion(new Vector3D(.7, 1, .4), t * 155) * rotation;
                } else if (piece.Rolling && t < 1) {
                    // A rolling die starts offset by (Slot-1.5)*.21 in x and .55 toward +Z. It
                    // bounces with a decaying |sin(2.6πt)| of up to .79 above a .2 lift that fades
                    // out. At t = 0 for slot 0 the offset is (-.315, .2, .55).
                    position = piece.To + new Vector3D((1 - t) * (die.Slot - 1.5) * 0.21, Math.Abs(Math.Sin(t * Math.PI * 2.6)) * (1 - t) * .79 + (1 - t) * .2, .55 * (1 - t));
                    rotation = new Quaternion(new Vector3D(1, .35 + die.Slot * 0.13, .68), Math.Pow(1 - t, 1.32) * (650 + die.Slot * 67)) * rotation;
                } else if (t < 1) { double eased = 1 - Math.Pow(1 - t, 3); position = piece.From + (piece.To - piece.From) * eased + new Vector3D(0, Math.Sin(t * Math.PI) * .35, 0); }
                // Once the selected hand die has settled, it sits .19 higher.
                if (!piece.Removing && piece.Id == HandStart + selected && t >= 1) position.Y += .19;
                if (piece.Rotation.Quaternion != rotation) piece.Rotation.Quaternion = rotation;
                Move(piece, position);
            }
            if (removed != null) foreach (Die die in removed) { Delete(dice[die]); dice.Remove(die); }
        }
        /// <summary>
        /// Leaves everything alone when the die has not moved. The shadow stays flat on the surface
        /// below: the tray height for hand dice, or the tile height for board dice. While dragging,
        /// the choice depends on whether z is past 2.24.
        /// </summary>
        private static void Move(Piece piece, Point3D position) {
            if (Current(piece) == position) return; piece.Position.OffsetX = position.X; piece.Position.OffsetY = position.Y; piece.Position.OffsetZ = position.Z;
            double y = piece.Dragged ? position.Z > 2.24 ? .058 : .353 : piece.Id >= HandStart ? .058 : .353; TranslateTransform3D transform = piece.Shade.Transform as TranslateTransform3D;
            if (transform == null) piece.Shade.Transform = new TranslateTransform3D(position.X, y, position.Z); else { transform.OffsetX = position.X; transform.OffsetY = y; transform.OffsetZ = position.Z; }
        }
        /// <summary>
        /// Maps die.Value 1 to 6 to a fixed rotation that matches the face order in MakeDie; index
        /// 0 is never used. A small yaw of (Slot-1.5)*5 degrees gives -7.5, -2.5, 2.5 or 7.5.
        /// </summary>
        private static Quaternion Orientation(Die die) {
            Vector3D x = new Vector3D(1, 0, 0), z = new Vector3D(0, 0, 1);
            Quaternion[] faces = new Quaternion[] { Quaternion.Identity, Quaternion.Identity, new Quaternion(x, -90), new Quaternion(z, 90), new Quaternion(z, -90), new Quaternion(x, 90), new Quaternion(x, 180) };
            return new Quaternion(new Vector3D(0, 1, 0), (die.Slot - 1.5) * 5d) * faces[die.Value];
        }
        /// <summary>
        /// Dark at the center and fully transparent at the rim, so the shadow plane has a soft
        /// edge.
        /// </summary>
        private static Material Shadow() { var brush = new RadialGradientBrush(){ GradientStops = {
            new GradientStop(Color.FromArgb(136, 6, 9, 15), 0), new GradientStop(Color.FromArgb(88, 6, 9, 15), .42), new GradientStop(Color.FromArgb(0, 6, 9, 15), 1) } }; return Meshes.Finish(brush, 1, 0); }
        /// <summary>
        /// The six face textures go to Box in the order 1, 6, 3, 4, 2, 5. The template is frozen,
        /// so it can be shared and cloned by SetModel.
        /// </summary>
        private static Model3DGroup MakeDie(int glaze, bool stone) {
            int[] order = new int[] { 1, 6, 3, 4, 2, 5 };
            Material[] materials = order.Select(value => Meshes.Finish(new ImageBrush(FaceTexture(glaze, value, stone)), 52, stone ? .045 : .4)).ToArray();
            Model3DGroup model = Meshes.Box(.86, .86, .86, .115, materials); model.Freeze(); return model;
        }
        /// <summary>
        /// Draws a 128-pixel face: a gradient, an inset rounded outline, four corner rings, then
        /// pips. Pips use 3x3 grid positions 0 to 8, spaced 27 around 64; for example, pip 8 lands
        /// at (91, 91). Each pip is drawn over a darker disc offset 1.4 down.
        /// </summary>
        private static BitmapSource FaceTexture(int glaze, int value, bool stone) {
            int[] light = new int[] { 0x5D9CCA, 0xDDAE58, 0x79AF93, 0xCE7E69 }, dark = new int[] { 0x255B9B, 0xB77124, 0x357A61, 0xAD4939 };
            int[][] layouts = new int[7][]; layouts[1] = new int[] { 4 }; layouts[2] = new int[] { 0, 8 };
            layouts[3] = new int[] { 0, 4, 8 }; layouts[4] = new int[] { 0, 2, 6, 8 };
            layouts[5] = new int[] { 0, 2, 4, 6, 8 }; layouts[6] = new int[] { 0, 2, 3, 5, 6, 8 };
            var visual = new DrawingVisual(); using (DrawingContext context = visual.RenderOpen()) {
                var background = new LinearGradientBrush(Meshes.ColorOf(stone ? 0x9EA6AA : light[glaze]), Meshes.ColorOf(stone ? 0x626B70 : dark[glaze]), 55);
                context.DrawRectangle(background, null, new Rect(0, 0, 128, 128));
                var outline = new SolidColorBrush(Color.FromArgb(155, 247, 229, 192));
                context.DrawRoundedRectangle(null, new Pen(outline, 1.5), new Rect(11, 11, 106, 106), 11, 11);
                for (int i = 0; i < 4; i++) { double x = i % 2 == 0 ? 22 : 106, y = i < 2 ? 22 : 106; context.DrawEllipse(outline, null, new Point(x, y), 3, 3); context.DrawEllipse(null, new Pen(outline, 1.2), new Point(x, y), 6.6, 6.6); }
                foreach (int pip in layouts[value]) {
                    double x = 64 + (pip % 3 - 1) * 27, y = 64 + (pip / 3 - 1) * 27; context.DrawEllipse(new SolidColorBrush(Color.FromArgb(110, 22, 21, 21)), null, new Point(x, y + 1.4), 8, 8);
                    context.DrawEllipse(Meshes.Solid(stone ? 0x232E37 : 0xFFF1D6), null, new Point(x, y), 7.1, 7.1);
                }
            }
            // Freezing lets the finished bitmap be shared by every material made from it.
            var bitmap = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap;
        }
        /// <summary>
        /// Id is the piece's current cell or slot. From and To are the ends of the current
        /// animation, which runs from Begin for Duration. Stone records which model is loaded.
        /// </summary>
        private sealed class Piece { public Model3DGroup Node; public GeometryModel3D Shade; public QuaternionRotation3D Rotation;
            public TranslateTransform3D Position; public ScaleTransform3D Scale; public Point3D From, To; public int Id; public bool Stone, Rolling, Removing, Dragged; public double Begin, Duration; }
    }
}
