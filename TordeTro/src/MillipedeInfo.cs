/*
 * Assembly info that gives Grasshopper the plugin's display name, description, author details and
 * a fixed identity, and supplies no plugin icon.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace TordeTro
{
	public class MillipedeInfo : GH_AssemblyInfo
	{
		public override string Name
		{
			get
			{
				// Matches the category name the components register their tabs under.
				return "TordeTro";
			}
		}

		public override Bitmap Icon
		{
			get
			{
				// Null means no assembly icon is shown.
				return null;
			}
		}

		public override string Description
		{
			get
			{
				// Return a short description of the plugin
				return "TordeTro is a collection of tools that address CNC milling workflows. Generating roughing and finishing toolpaths for common milling strategies based on models and endmills, simulation of material removal and rest machining, as well as basic toolpath collision detection and toolpath adjustment. TordeTro is an experiement in extending grasshopper into the gap between dedicated CAM software. Please see the related Gerbil plugin project for tools that can generate g-codes from toolpath data.";
			}
		}

		public override Guid Id
		{
			get
			{
				// Plugin-wide ID for the assembly, separate from each component's ComponentGuid.
				return new Guid("85817614-db84-4cc2-bb73-c58510b2a8b1");
			}
		}

		public override string AuthorName
		{
			get
			{
				return "Jordan Sample";
			}
		}

		public override string AuthorContact
		{
			get
			{
				return "jsample@plugin-author.example";
			}
		}
	}
}
