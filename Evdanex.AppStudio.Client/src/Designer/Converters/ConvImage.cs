/*
 * Maps image records to the designed application's images, which sit either in the top-level image
 * list or, when ParentName is set, in the Variants list of the parent image with that name. Every
 * method first resolves the parent from ParentName to choose which list it works on. As a result,
 * names need to be unique only among siblings, not across the whole application. Creation and
 * renaming write Name and TailoringRule onto the model image that the record holds as its
 * DataContext.
 */
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Client.Designer.Converters
{
    class ConvImage : ConvBase
    {
        public override async Task<DataItem> ToDataItemAsync(DataItem diKey)
        {
            // A null ParentName means a top-level image. A ParentName that names no image fails
            // with a user error rather than falling back to the top level.
            var pName = await diKey.GetStringAsync("ParentName").ConfigureAwait(false);

            MobileImage parentImage = (pName != null) ? Service.DesignedApplication.GetImage(pName, false) : null;
            if ((pName != null) && (parentImage == null))
                throw MobileException.CreateUserError(string.Format("Image '{0}' not found.", pName), true);

            var name = await diKey.GetStringAsync("Name").ConfigureAwait(false);

            MobileImage image = (parentImage != null) ? parentImage.GetImage(name) : Service.DesignedApplication.GetImage(name, false);
            return await Factory.ConvertToDataItemAsync(image, pName).ConfigureAwait(false);
        }

        public override async Task InternalEndEditAsync(DataItem di)
        {
            var pName = await di.GetStringAsync("ParentName").ConfigureAwait(false);
            var name = await di.GetStringAsync("Name").ConfigureAwait(false);

            MobileImage parentImage = (pName != null) ? Service.DesignedApplication.GetImage(pName, false) : null;
            if ((pName != null) && (parentImage == null))
                throw MobileException.CreateUserError(string.Format("Image '{0}' not found.", pName), true);

            MobileImage oldImage = (parentImage != null) ? parentImage.GetImage(name) : Service.DesignedApplication.GetImage(name, false);

            // A record that is not yet persistent is a new image, and any image already using that
            // name in the same scope blocks it.
            if (!di.IsPersistent)
            {
                if (oldImage != null)
                    throw MobileException.CreateUserError("Image with that name already exists.", true);

                MobileImage image = new MobileImage
                {
                    Name = name
                };

                if (parentImage != null)
                {
                    // An image that has never had a variant has a null Variants list, so the list
                    // is created when the first variant is added.
                    if (parentImage.Variants == null)
                        parentImage.Variants = new List<MobileImage>();

                    parentImage.Variants.Add(image);
                }
                else
                    Service.DesignedApplication.Images.Add(image);

                // The persistent branch below edits whatever DataContext holds, so the new image
                // is bound to it here.
                di.DataContext = image;
                image.TailoringRule = await di.GetStringAsync("TailoringRule").ConfigureAwait(false);
            }
            else
            {
                MobileImage dcImage = di.DataContext as MobileImage;

                // Finding the record's own image under the name is allowed, so saving without a
                // rename succeeds.
                if ((oldImage != null) && (oldImage != dcImage))
                    throw MobileException.CreateUserError("Image with that name already exists.", true);

                dcImage.Name = name;
                dcImage.TailoringRule = await di.GetStringAsync("TailoringRule").ConfigureAwait(false);
            }
        }

        public override async Task InternalDeleteAsync(DataItem di)
        {
            var pName = await di.GetStringAsync("ParentName").ConfigureAwait(false);

            MobileImage parentImage = (pName != null) ? Service.DesignedApplication.GetImage(pName, false) : null;
            MobileImage image = di.DataContext as MobileImage;

            // If ParentName is null or names no image, the removal targets the top-level list.
            if (parentImage != null)
                parentImage.Variants.Remove(image);
            else
                Service.DesignedApplication.Images.Remove(image);
        }
    }
}
