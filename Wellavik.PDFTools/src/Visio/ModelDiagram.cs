/*
 * Immutable record that bundles a diagram's entities and relations with page, view, layout and
 * placement settings, plus optional texts and frames. The constructor takes only entities and
 * relations. Every other value comes from object-initializer init setters. Unset flags stay false,
 * and Page and View stay null.
 */
using System;
using System.Collections.Generic;

namespace Wellavik.PDFTools.Visio;

		/// <summary>
		/// Ein semantisches Diagramm.
		/// </summary>
		public sealed record ModelDiagram
		{
		#region Felder

		/// <summary>
		/// Record equality compares these lists with the default comparer, so equal but distinct
		/// list instances make diagrams unequal unless the list type overrides Equals.
		/// </summary>
		private readonly IReadOnlyList<ModelEntity> entities;
		private readonly IReadOnlyList<ModelRelation> relations;
		private readonly bool group;
		private readonly bool attachCenter;
		private readonly bool attachEdges;
		private readonly bool behind;
		/// <summary>
		/// Page and view have no default and remain null unless an initializer sets them.
		/// </summary>
		private readonly ModelPageSettings page;
		private readonly ModelViewSettings view;
		private readonly ModelLayoutKind layout;
		private readonly bool wrap;
		private readonly IReadOnlyList<ModelText> texts;
		private readonly IReadOnlyList<ModelFrame> frames;

#endregion

#region Konstruktoren

		/// <summary>
		/// Initialisiert eine neue Instanz der <see cref="ModelDiagram"/>-Klasse.
		/// </summary>
		/// <param name="Entities">Die Eintraege.</param>
		/// <param name="Relations">Die Beziehungen.</param>
		public ModelDiagram (IReadOnlyList<ModelEntity> Entities, IReadOnlyList<ModelRelation> Relations)
			{
			this.entities = Entities;
			this.relations = Relations;
			// Wrap starts true, unlike every other flag, which stays false until set.
			this.wrap = true;
			// Texts and Frames start as empty arrays, so they are non-null unless an initializer
			// assigns null.
			this.texts = Array.Empty<ModelText> ();
			this.frames = Array.Empty<ModelFrame> ();
			}

#endregion

#region Eigenschaften

		public IReadOnlyList<ModelEntity> Entities { get => this.entities; init => this.entities = value; }

public IReadOnlyList<ModelRelation> Relations { get => this.relations; init => this.relations = value; }

public bool Group { get => this.group; init => this.group = value; }

public bool AttachCenter { get => this.attachCenter; init => this.attachCenter = value; }

public bool AttachEdges { get => this.attachEdges; init => this.attachEdges = value; }

public bool Behind { get => this.behind; init => this.behind = value; }

public ModelPageSettings Page { get => this.page; init => this.page = value; }

public ModelViewSettings View { get => this.view; init => this.view = value; }

public ModelLayoutKind Layout { get => this.layout; init => this.layout = value; }

public bool Wrap { get => this.wrap; init => this.wrap = value; }

public IReadOnlyList<ModelText> Texts { get => this.texts; init => this.texts = value; }

public IReadOnlyList<ModelFrame> Frames { get => this.frames; init => this.frames = value; }

#endregion

#region Methoden

		/// <summary>
		/// Yields only the constructor's two values, so positional patterns ignore every other
		/// setting.
		/// </summary>
		public void Deconstruct (out IReadOnlyList<ModelEntity> Entities, out IReadOnlyList<ModelRelation> Relations)
			{
			Entities = this.Entities;
			Relations = this.Relations;
			}

#endregion
		}
