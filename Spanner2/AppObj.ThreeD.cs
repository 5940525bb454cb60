using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Spanner2 {
    /// <summary>The 3D scene of the selected planogram: the models of its bays, fittings, positions and points of sale, shown in
    /// the main window's 3D view, and the selectors drawn round the selected objects.</summary>
    public partial class AppObj {

        /// <summary>The container of the 3D view's models: the first ContainerUIElement3D in the 3D view's viewport.</summary>
        private ContainerUIElement3D Scene3D {
            get {
                if (Main?.Grid_3DView == null) return null;
                return FindVisual<Viewport3D>(Main.Grid_3DView)?.Children.OfType<ContainerUIElement3D>().FirstOrDefault();
            }
        }

        private static T FindVisual<T>(DependencyObject parent) where T : DependencyObject {
            if (parent == null) return null;
            if (parent is T found) return found;
            int n = parent is Visual || parent is Visual3D ? VisualTreeHelper.GetChildrenCount(parent) : 0;
            for (int i = 0; i < n; i++) {
                T t = FindVisual<T>(VisualTreeHelper.GetChild(parent, i));
                if (t != null) return t;
            }
            if (parent is Panel panel) foreach (UIElement child in panel.Children) { T t = FindVisual<T>(child); if (t != null) return t; }
            if (parent is ContentControl cc && cc.Content is DependencyObject content) return FindVisual<T>(content);
            if (parent is Decorator d && d.Child != null) return FindVisual<T>(d.Child);
            return null;
        }

        /// <summary>One model from a set of faces (their geometries in one group), which reports mouse downs to the app.</summary>
        public ModelUIElement3D MakeModelFromFaces(List<ThreeDFaceObj> faces) {
            Model3DGroup group = new Model3DGroup();
            foreach (ThreeDFaceObj face in faces ?? new List<ThreeDFaceObj>()) {
                if (face?.faceGeometry != null) group.Children.Add(face.faceGeometry);
            }
            ModelUIElement3D ui3D = new ModelUIElement3D { Model = group };
            ui3D.MouseDown += ModelUIElement3D_MouseDown;
            return ui3D;
        }

        /// <summary>Makes the models of the object's face sets that have none yet.</summary>
        public void Make3D(PhysicalObj obj) {
            if (obj == null) return;
            for (int i = obj.threeDModels.Count; i < obj.threeDFaces.Count; i++) {
                List<ThreeDFaceObj> faces = obj.threeDFaces[i];
                obj.threeDModels.Add(new ThreeDModelObj {
                    objectOf = obj,
                    facingType = faces.FirstOrDefault()?.facingType ?? 0,
                    xIndex = faces.FirstOrDefault()?.xIndex ?? 0,
                    yIndex = faces.FirstOrDefault()?.yIndex ?? 0,
                    zIndex = faces.FirstOrDefault()?.zIndex ?? 0,
                    ui3D = MakeModelFromFaces(faces)
                });
            }
        }

        /// <summary>Makes the missing models of a planogram's objects and shows them.</summary>
        public void InsertMissing3D(PlanogramObj planogram) {
            if (planogram == null) return;
            foreach (PhysicalObj obj in planogram.PlanogramPhysicalObjects()) Make3D(obj);
            AddExisting3D(planogram);
        }

        /// <summary>Shows the models of a planogram or one of its objects (or one model) in the 3D view, once each.</summary>
        public void AddExisting3D(object obj) {
            ContainerUIElement3D scene = Scene3D;
            if (scene == null) return;
            IEnumerable<ModelUIElement3D> models = obj switch {
                ModelUIElement3D m => new[] { m },
                PlanogramObj pln => pln.PlanogramPhysicalObjects().SelectMany(p => p.threeDModels).Select(m => m.ui3D),
                PhysicalObj p => p.threeDModels.Select(m => m.ui3D),
                _ => Enumerable.Empty<ModelUIElement3D>()
            };
            foreach (ModelUIElement3D m in models.Where(m => m != null).ToList()) {
                if (!scene.Children.Contains(m)) {
                    if (VisualTreeHelper.GetParent(m) is ContainerUIElement3D other) other.Children.Remove(m);
                    scene.Children.Add(m);
                }
            }
        }

        /// <summary>Takes the models of an object (or one model) out of the 3D view, and drops an object's models so they are made again.</summary>
        public void Remove3D(object obj) {
            ContainerUIElement3D scene = Scene3D;
            IEnumerable<ModelUIElement3D> models = obj switch {
                ModelUIElement3D m => new[] { m },
                PlanogramObj pln => pln.PlanogramPhysicalObjects().SelectMany(p => p.threeDModels).Select(m => m.ui3D),
                PhysicalObj p => p.threeDModels.Select(m => m.ui3D),
                _ => Enumerable.Empty<ModelUIElement3D>()
            };
            foreach (ModelUIElement3D m in models.Where(m => m != null).ToList()) scene?.Children.Remove(m);
            if (obj is PhysicalObj po) po.threeDModels.Clear();
            if (obj is PhysicalObj ps) Remove3DSelectors(ps);
        }

        /// <summary>Empties the 3D view.</summary>
        public void Clear3D() {
            Scene3D?.Children.Clear();
            selectors3D.Clear();
        }

        private readonly Dictionary<PhysicalObj, List<ModelUIElement3D>> selectors3D = new Dictionary<PhysicalObj, List<ModelUIElement3D>>();

        /// <summary>Makes the selector model of a selected object from its selector faces (the last face set the planogram added).</summary>
        public void MakeSelector3D(PhysicalObj obj) {
            if (obj == null || obj.threeDFaces.Count == 0) return;
            if (!selectors3D.TryGetValue(obj, out var list)) selectors3D[obj] = list = new List<ModelUIElement3D>();
            list.Add(MakeModelFromFaces(obj.threeDFaces[^1]));
        }

        public void AddSelector3D(PhysicalObj obj) {
            if (obj == null || !selectors3D.TryGetValue(obj, out var list)) return;
            foreach (ModelUIElement3D m in list) AddExisting3D(m);
        }

        public void Remove3DSelectors(PhysicalObj obj) {
            if (obj == null || !selectors3D.TryGetValue(obj, out var list)) return;
            foreach (ModelUIElement3D m in list) Scene3D?.Children.Remove(m);
            selectors3D.Remove(obj);
        }

        /// <summary>Redraws a selected object's selector after it moved or changed size.</summary>
        public void Update3DSelectors(PhysicalObj obj) {
            if (obj == null || !selectors3D.ContainsKey(obj)) return;
            Remove3DSelectors(obj);
            obj.Planogram?.Selector3D(obj);
        }

        /// <summary>A click on a model selects its object in the planogram (with Ctrl, adds it to the selection).</summary>
        public void ModelUIElement3D_MouseDown(object sender, MouseButtonEventArgs e) {
            try {
                if (sender is not ModelUIElement3D ui3D || SelectedDocument?.SelectedPlanogram == null) return;
                PlanogramObj pln = SelectedDocument.SelectedPlanogram;
                PhysicalObj obj = pln.PlanogramPhysicalObjects().FirstOrDefault(p => p.threeDModels.Any(m => m.ui3D == ui3D));
                if (obj == null) return;
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) pln.DeSelectAll();
                pln.SelectObject(obj);
                e.Handled = true;
            }
            catch (Exception ex) { ProcessError(ex); }
        }
    }
}
